#:project ../src/X509Server.csproj
// Stand-in for the X509 client application, not in this repository: the initiator.
namespace X509.Actors {
	using System;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Text;

	using X509.Util;
	using X509.Actors.Parsing;

	using Org.Mentalis.Security.Certificates;

	public class Initiator : AbstractActor {
		public byte[] TOKEN = RandomNumberGenerator.GetBytes( 16 );

		public Initiator( ClientConnection connection, AbstractParser parser ) : base( connection, "md5", parser ) {
		}

		public override bool EstablishKey( Certificate signCert, Certificate encCert, Certificate peerCert ) {
			SESSIONKEYS.Own = Send( signCert, encCert, TOKEN, peerCert.ToX509() );
			byte[][] answer = Read();
			if( ( answer == null ) || ( Convert.ToHexString( answer[ 2 ] ) != Convert.ToHexString( TOKEN ) ) ) {
				return false;
			}
			SESSIONKEYS.Peer = Decrypt( answer, encCert );
			return true;
		}

		private static int Main( string[] args ) {
			AbstractForwarder forwarder = new PlainForwarder();
			Initiator initiator = new Initiator( new ClientConnection( new TcpClient( args[ 0 ], int.Parse( args[ 1 ] ) ) ),
				( args.Length > 7 ) && ( args[ 7 ] == "xml" ) ? new XmlParser( Encoding.UTF8, forwarder ) : new ASN1Parser( Encoding.UTF8, forwarder ) );
			try {
				if( initiator.EstablishKey( Certificate.CreateFromPfxFile( args[ 2 ], args[ 3 ], true ),
					Certificate.CreateFromPfxFile( args[ 4 ], args[ 5 ], true ), Certificate.CreateFromCerFile( args[ 6 ] ) ) ) {
					Console.WriteLine( "- initiator:\n" + initiator.SESSIONKEYS.Own + "\n- responder:\n" + initiator.SESSIONKEYS.Peer );
					return 0;
				}
			} catch( Exception ) {
			} finally {
				initiator.Close();
			}
			Console.WriteLine( "cannot authenticate" );
			return 1;
		}
	}
}
