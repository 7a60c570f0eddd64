/*
 * Binds command-line options and wraps TCP. ParseArgumentsWithUsage fills an object's attributed
 * public fields from flag and value pairs, Listener listens on a host name's first resolved
 * address, and ClientConnection exposes a client's stream.
 */
namespace X509.Util {
	using System;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Reflection;

	public enum ArgumentType { Required, Optional }

	[ AttributeUsage( AttributeTargets.Field ) ]
	public class ArgumentAttribute : Attribute {
		public ArgumentType Type;
		public string ShortName;
		public object DefaultValue;
		public string HelpText;

		public ArgumentAttribute( ArgumentType type ) {
			Type = type;
		}
	}

	public class Parser {
		public static bool ParseArgumentsWithUsage( string[] args, object target ) {
			bool isOk = Array.IndexOf( args, "-?" ) < 0;
			string usage = "options:";

			// Every public field needs ArgumentAttribute, or the cast gives null and the next line
			// throws.
			foreach( FieldInfo field in target.GetType().GetFields() ) {
				ArgumentAttribute argument = (ArgumentAttribute)field.GetCustomAttribute( typeof( ArgumentAttribute ) );
				usage += "\n  -" + argument.ShortName + "\t" + argument.HelpText;
				int index = Array.IndexOf( args, "-" + argument.ShortName );
				// The value after the flag is converted to the field's type, so "-p 8080" gives
				// int 8080; a flag that comes last counts as absent.
				if( ( index >= 0 ) && ( index + 1 < args.Length ) ) {
					field.SetValue( target, Convert.ChangeType( args[ index + 1 ], field.FieldType ) );
				} else if( argument.Type == ArgumentType.Optional ) {
					field.SetValue( target, argument.DefaultValue );
				} else {
					isOk = false;
				}
			}

			if( ! isOk ) {
				Console.WriteLine( usage );
			}
			return isOk;
		}
	}

	public class Listener : TcpListener {
		public string HOSTNAME;
		public int PORT;

		/// <summary>
		/// Only the first address DNS returns is used, so a name with both IPv4 and IPv6 addresses
		/// listens on just one of them.
		/// </summary>
		public Listener( string hostname, int port ) : base( Dns.GetHostAddresses( hostname )[ 0 ], port ) {
			HOSTNAME = hostname;
			PORT = port;
		}

		public TcpClient Accept() {
			return AcceptTcpClient();
		}
	}

	public class ClientConnection {
		public Stream STREAM;

		public ClientConnection( TcpClient client ) {
			STREAM = client.GetStream();
		}
	}
}
