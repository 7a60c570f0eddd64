/*
 * Starts the server as a separate dotnet process, talks to it through Initiator over TCP, and
 * checks the lines it prints. WriteConfig must run first: it switches the current directory to a
 * fresh one, which the server inherits along with the config and certificates written there.
 * Connect retries until the server listens, and ReadUntil waits for the expected output.
 */
namespace X509.StrongAuth.Tests {
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Threading;

	using Nini.Config;
	using Org.Mentalis.Security.Certificates;
	using X509.Actors;
	using X509.Util;
	using Xunit;

	public class X509ServerTests {
		[Theory]
		[InlineData( "binary", 18081 )]
		[InlineData( "xml", 18082 )]
		public void AuthenticatesClientAndRefusesItsTokenTwice( string parser, int port ) {
			WriteConfig( "parser", parser );
			foreach( string name in new string[] { "sign.pfx", "enc.pfx" } ) {
				// These are self-signed certificates valid for one day. The server loads the same
				// files, so enc also serves as the peer certificate and the server can decrypt
				// with it.
				File.WriteAllBytes( name, new CertificateRequest( "CN=localhost", RSA.Create(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1 )
					.CreateSelfSigned( DateTimeOffset.Now, DateTimeOffset.Now.AddDays( 1 ) ).Export( X509ContentType.Pfx, "secret" ) );
			}
			Certificate sign = Certificate.CreateFromPfxFile( "sign.pfx", "secret", true );
			Certificate enc = Certificate.CreateFromPfxFile( "enc.pfx", "secret", true );
			using Process server = Process.Start( new ProcessStartInfo( "dotnet", "\"" + typeof( ConfigParams ).Assembly.Location +
				"\" -h localhost -p " + port + " -sc sign.pfx -sp secret -ec enc.pfx -ep secret" ) { RedirectStandardOutput = true } );
			try {
				Initiator first = Connect( port );
				Assert.True( first.EstablishKey( sign, enc, enc ) );
				Assert.Contains( "- initiator:\n" + first.SESSIONKEYS.Own + "\n- responder:\n" + first.SESSIONKEYS.Peer,
					ReadUntil( server, first.SESSIONKEYS.Peer ) );

				Initiator replay = Connect( port );
				// With a repeated token the responder returns before Send, and the test expects
				// the initiator's read to end in an IOException.
				replay.TOKEN = first.TOKEN;
				Assert.ThrowsAny<IOException>( () => replay.EstablishKey( sign, enc, enc ) );
				ReadUntil( server, "cannot authenticate client" );
			} finally {
				server.Kill();
			}
		}

		[Fact]
		public void RefusesMissingArgumentAndCompressedConfig() {
			Assert.False( Parser.ParseArgumentsWithUsage( new string[] { "-h", "localhost" }, new AppParams() ) );
			WriteConfig( "compress", "on" );
			Assert.False( new ConfigParams( "X509Server.xml" ).isOk );
		}

		private static void WriteConfig( string key, string value ) {
			Directory.SetCurrentDirectory( Directory.CreateTempSubdirectory().FullName );
			Assert.True( new ConfigParams( "X509Server.xml" ).isOk );
			XmlConfigSource config = new XmlConfigSource( "X509Server.xml" );
			config.Configs[ "General" ].Set( key, value );
			config.Save( "X509Server.xml" );
		}

		private static Initiator Connect( int port ) {
			for( int i = 0; ; i++ ) {
				try {
					TcpClient client = new TcpClient( "localhost", port );
					client.ReceiveTimeout = 20000;
					// The parser comes from the same config file the server reads, which keeps
					// both ends on one message format.
					return new Initiator( new ClientConnection( client ), new ConfigParams( "X509Server.xml" ).parser );
				} catch( SocketException ) when( i < 100 ) {
					Thread.Sleep( 100 );
				}
			}
		}

		private static string ReadUntil( Process server, string text ) {
			string output = "";
			while( !output.Contains( text ) ) {
				var line = server.StandardOutput.ReadLineAsync();
				// Each line gets 20 seconds; a null line means the server's output ended, and the
				// text read so far becomes the failure message.
				Assert.True( line.Wait( 20000 ) && ( line.Result != null ), output );
				output += line.Result + "\n";
			}
			return output;
		}
	}
}
