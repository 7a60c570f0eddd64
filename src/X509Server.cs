/*
 * Runs an authentication server. The entry point starts a foreground thread that parses
 * command-line switches, loads or creates an XML config file, and loads two PFX certificates. It
 * then accepts connections forever. Each connection is wrapped in a responder configured from the
 * config file and handed to its own thread, which establishes keys and then closes the connection.
 * One hashtable of peer tokens is given to every responder and to a sweeper thread, which removes
 * entries older than ten minutes. A startup failure prints a message and ends the listener thread.
 */
namespace X509.StrongAuth {
	using System;
	using System.IO;
	using System.Threading;
	using System.Collections;

	using Nini.Config;
	using Nini.Util;

	using X509.Util;
	using X509.Actors;
	using X509.Actors.Parsing;

	using Org.Mentalis.Security.Certificates;

	/// <summary>
	/// X509 authentication server side application
	/// </summary>
	public class X509Server {
		[MTAThread]
		private static int Main( string[] args )
		{
			// Main returns 0 at once, so the exit code never reflects the listener's result. The
			// process keeps running because the worker is a foreground thread.
			Thread worker = new Thread(new ThreadStart(new ListenerThread(args).Run));
			// With this flag true, the process would end as soon as Main returns, taking the
			// listener with it.
			worker.IsBackground  = false;
			worker.Start();

			return 0;
		}
	}

	/// <summary>
	/// The argument parser fills these fields from the switches described by the attributes. Every
	/// field except port is required, and port falls back to 8081.
	/// </summary>
	class AppParams {
		#region -- MEMBERS -------------------------------------------------------------- 
		[ ArgumentAttribute( ArgumentType.Required, ShortName = "h", 
			 HelpText = "authentication server hostname." ) ]
		public string hostname;

		[ ArgumentAttribute( ArgumentType.Optional, ShortName = "p",
			 DefaultValue = 8081, 
			 HelpText = "port to listen to." ) ]
		public int    port;

		[ ArgumentAttribute( ArgumentType.Required, ShortName = "sc",
			 HelpText = "PFX certificate for digital signatures" ) ]
		public string signCertificate;

		[ ArgumentAttribute( ArgumentType.Required, ShortName = "sp", 
			 HelpText = "certificate passphrase" ) ]
		public string signPassword;

		[ ArgumentAttribute( ArgumentType.Required, ShortName = "ec",
			 HelpText = "PFX certificate for encryption" ) ]
		public string encCertificate;

		[ ArgumentAttribute( ArgumentType.Required, ShortName = "ep", 
			 HelpText = "encryption certificate passphrase" ) ]
		public string encPassword;
		#endregion

		#region -- CTOR ------------------------------------------------------------------
		public AppParams() 
		{
		}
		#endregion
	}

	/// <summary>
	/// Holds the settings read from the XML config file. The constructor never throws, and isOk
	/// reports whether every step succeeded.
	/// </summary>
	class ConfigParams {
		public bool enableLog;
		public bool compress;
		public string logFile;
		public AbstractParser parser;
		public bool debug;
		public int keyBits;
		public string hash_algorithm;

		/// <summary>
		/// Writes a default config file and returns the same source. On the first run the file is
		/// created, and later runs read it back. The default parser "binary" ends up selecting
		/// ASN1Parser.
		/// </summary>
		private static XmlConfigSource Create( string configFile )
		{
			XmlConfigSource configSettings = new XmlConfigSource();
			configSettings.AddConfig("Log");
			configSettings.AddConfig("General");

			configSettings.Configs["General"].Set( "parser",          "binary" );
			configSettings.Configs["General"].Set( "compress",        "off"    );
			configSettings.Configs["General"].Set( "debug",           "on"     );
			configSettings.Configs["General"].Set( "key_bits",        "128"    );
			configSettings.Configs["General"].Set( "hash_algorithm",  "md5"    );

			configSettings.Configs["Log"].Set( "enable",  "on"         );
			configSettings.Configs["Log"].Set( "file",    "X509.log"   );

			configSettings.Save( configFile );

			return configSettings;
		}

		public bool isOk = false;

		/// <summary>
		/// Every exception is swallowed here, including a non-numeric key_bits and compression
		/// being on. The caller only learns of a failure through isOk staying false.
		/// </summary>
		public ConfigParams( string configFile ) {
			try {
				XmlConfigSource configSettings;

				if( File.Exists( configFile ) ) 
{
					configSettings = new XmlConfigSource( configFile );
				} 
else 
{
					configSettings = Create( configFile );
				}
				
				enableLog       = ( configSettings.Configs["Log"].GetString( "enable" )     == "on" );
				logFile         =   configSettings.Configs["Log"].GetString( "file"   );

				compress        = ( configSettings.Configs["General"].GetString( "compress" )    == "on" );
				debug           = ( configSettings.Configs["General"].GetString( "debug" )       == "on" );
				keyBits         =   configSettings.Configs["General"].GetInt   ( "key_bits" );
				hash_algorithm  =   configSettings.Configs["General"].GetString( "hash_algorithm" );

				// Setting compress to "on" throws. The catch below turns this into isOk false, so
				// startup stops with "cannot read config file."
				if( compress ) { throw new NotSupportedException( "compression is not supported." ); }

				AbstractForwarder forwarder = new PlainForwarder();

				// Any value other than "xml", including the default "binary", selects ASN1Parser.
				// Both parsers share one PlainForwarder.
				switch( configSettings.Configs["General"].GetString( "parser" ) ) {
					case "xml":
						parser = new XmlParser( System.Text.Encoding.UTF8, forwarder );
						break;
					default:
						parser = new ASN1Parser( System.Text.Encoding.UTF8, forwarder );
						break;
				}
	
				// isOk becomes true only when both the log file and the hash algorithm values are
				// non-null.
				if( ( logFile != null ) 
					& ( hash_algorithm != null ) ) {
					isOk = true;
				}
			}
			catch( Exception ) {
				isOk = false;
			}
		}
	}

	class ListenerThread {
		string[] args = null;

		public Certificate signCert = null;
		public Certificate encCert = null;

		private Thread timeOutCheckerWorker;

		private IDictionary peerTokens = null;

		public ListenerThread( string[] args ) 
		{
			this.args = args;
			peerTokens = new Hashtable();
			// The sweeper gets a 10-minute window and the same dictionary instance. It is only
			// created here and is started after the listener begins.
			this.timeOutCheckerWorker = new Thread( new ThreadStart( new TimeOutCheckerThread(10, ref peerTokens).DoThread ));
		}

		public void Run() {
			Main();
		}

		private int Main( ) 
		{
			Listener listener = null;

			try {
				AppParams appParams = new AppParams();
				Console.WriteLine( string.Empty );
				// With no arguments, a banner is printed and 1 is returned. That code goes
				// nowhere, because Run discards it.
				if( args.Length == 0 ) {
					Console.WriteLine( typeof( X509Server ).Name + 
						": server for X509 authentication." );
					Console.WriteLine( "use -? for help." );
					return 1;
				}

				if( ! Parser.ParseArgumentsWithUsage( args, appParams )  ) {
					return 1;
				}

				ConfigParams configParams = new ConfigParams( typeof( X509Server ).Name + ".xml" );
				if( ! configParams.isOk ) {
					Console.WriteLine( "cannot read config file." );
					return 1;
				}

				if( !File.Exists( appParams.signCertificate ) ) 
				{
					throw new Exception( "cannot find certificate " + appParams.signCertificate );
				}
				signCert = Certificate.CreateFromPfxFile( appParams.signCertificate,appParams.signPassword, true );

				if( !File.Exists( appParams.encCertificate ) ) 
				{
					throw new Exception( "cannot find certificate " + appParams.encCertificate );
				}
				encCert = Certificate.CreateFromPfxFile( appParams.encCertificate, appParams.encPassword, true );

				// A hostname mismatch only warns. A subject mismatch between the two certificates,
				// below, aborts startup.
				if( signCert.GetName() != appParams.hostname ) {
					Console.WriteLine( "WARNING: signaure certificate subject "+
						"does not match interface hostname." );
				}
				if( encCert.ToX509().GetName() != signCert.ToX509().GetName() ) {
					throw new Exception( "encryption certificate subject does not match signature's one." );
				}
				
				Console.WriteLine( "using for digital signing certificate " + appParams.signCertificate );
				Console.WriteLine( "using for encryption certificate " + 
					appParams.encCertificate );

				listener = new Listener( appParams.hostname, appParams.port );
				
				Console.WriteLine( string.Empty );
				Console.WriteLine( "start listening on " + listener.HOSTNAME +" : "+ listener.PORT );
				listener.Start();

				timeOutCheckerWorker.Start();
				
				// Accept blocks until a client arrives, so this loop only ends through an
				// exception. The catch then stops the listener and the whole server stops
				// accepting clients.
				while(true) {
					AbstractActor responder = new Responder(
						new ClientConnection( listener.Accept() ),
						ref peerTokens,
						configParams.hash_algorithm,
						configParams.parser );

					responder.ENABLELOG = configParams.enableLog;
					responder.LOGFILE   = configParams.logFile;
					responder.DEBUG     = configParams.debug;
					responder.KEYLENGTH = (uint)configParams.keyBits;


					// Each client is authenticated on its own thread, so the accept loop never
					// waits for a slow handshake.
					new Thread( new ThreadStart( new AuthenticationThread( ref responder, signCert, encCert ).DoThread ) ).Start();
				}
			}	catch( Exception exc ) {
				Console.WriteLine( "ERROR: " + exc.Message );
				if( listener != null ) {
					listener.Stop();
				}
				return 1;				
			}
		}

		class TimeOutCheckerThread {
			private int minutes;
			private IDictionary peerTokens = null;

			public TimeOutCheckerThread( int minutes, ref IDictionary peerTokens )
			{
				this.minutes = minutes;
				this.peerTokens = peerTokens;
			}

			public void DoThread( ) {
				while(true) {
					// Keys are copied into an ArrayList before any are removed, because removing
					// entries while enumerating the Hashtable's live Keys collection invalidates
					// the enumerator. The foreach treats every key as a DateTime.
					lock( peerTokens ) {
						foreach( DateTime timestamp in new ArrayList( peerTokens.Keys ) ) {
							// With minutes = 10, an entry 15 minutes old is removed and one 5
							// minutes old is kept.
							if( timestamp < DateTime.Now.AddMinutes( -this.minutes ) ) {
								peerTokens.Remove( timestamp );
							}
						}
					}
					// The scan runs every 5 seconds, so an expired entry can survive up to about 5
					// seconds past its window.
					Thread.Sleep( 5000 );
				}
			}
		}

		class AuthenticationThread {
			private AbstractActor _client;
			private Certificate _signCertificate;
			private Certificate _encCertificate;

			public AuthenticationThread( ref AbstractActor client, Certificate
				signCert, Certificate encCert ) {
				_client = client;
				_signCertificate = signCert;
				_encCertificate = encCert;
			}

			public void DoThread() {
				Console.WriteLine("connected client");
				Console.WriteLine("start authenticating:");

				try {
					bool success = _client.EstablishKey( _signCertificate, _encCertificate, null );

					if( success ) {
						Console.WriteLine( string.Empty );
						Console.WriteLine("succesfully authenticated client" );

						// Session keys are printed only when both the peer key and the own key are
						// present.
						if( ( _client.SESSIONKEYS.Peer != null ) 
							&& ( _client.SESSIONKEYS.Own != null ) ) {
							Console.WriteLine( "session keys are:" );
							Console.WriteLine ( "- initiator:\n" + _client.SESSIONKEYS.Peer );
							Console.WriteLine ( "- responder:\n" + _client.SESSIONKEYS.Own );
						}
					} else {
						Console.WriteLine("cannot authenticate client" );
					}
				}	catch( Exception exc ) {
						Console.Write("ERROR: " + exc.Message);
				} finally {
					// The connection is closed in every case: success, failed authentication, or
					// exception.
					_client.Close();
				}
			}
		}
	}
}
