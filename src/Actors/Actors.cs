/*
 * Runs one side of a signed key exchange over a TCP stream. Send builds a five-field message:
 * signing certificate, encryption certificate, token, a fresh key encrypted to the peer, and a
 * signature over the first four. Read verifies such a message, and Decrypt recovers the peer's key
 * from it. A subclass's EstablishKey orders these calls, and Responder refuses tokens already
 * recorded in a table it shares with other responders.
 */
namespace X509.Actors {
	using System;
	using System.Collections;
	using System.IO;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;

	using X509.Util;
	using X509.Actors.Parsing;

	using Org.Mentalis.Security.Certificates;

	public class SessionKeys {
		public string Own;
		public string Peer;
	}

	public abstract class AbstractActor {
		public bool ENABLELOG;
		public string LOGFILE;
		public bool DEBUG;
		public uint KEYLENGTH = 128;
		public SessionKeys SESSIONKEYS = new SessionKeys();

		private static object logLock = new object();
		private ClientConnection connection;
		private AbstractParser parser;
		private HashAlgorithmName hash;

		public AbstractActor( ClientConnection connection, string hashAlgorithm, AbstractParser parser ) {
			this.connection = connection;
			this.hash = new HashAlgorithmName( hashAlgorithm.ToUpperInvariant() );
			this.parser = parser;
		}

		public abstract bool EstablishKey( Certificate signCert, Certificate encCert, Certificate peerCert );

		public void Close() {
			connection.STREAM.Close();
		}

		protected string Send( Certificate signCert, Certificate encCert, byte[] token, X509Certificate2 peerEncCert ) {
			// KEYLENGTH counts bits: 128 gives a 16-byte key, and 130 rounds down to 16 bytes as
			// well.
			byte[] key = RandomNumberGenerator.GetBytes( (int)KEYLENGTH / 8 );
			byte[][] message = new byte[][] { signCert.ToX509().RawData, encCert.ToX509().RawData, token,
				peerEncCert.GetRSAPublicKey().Encrypt( key, RSAEncryptionPadding.OaepSHA1 ), null };
			// Slot 4 stays null until here because Join signs only fields 0 to 3, the same fields
			// Read verifies.
			message[ 4 ] = signCert.ToX509().GetRSAPrivateKey().SignData( Join( message ), hash, RSASignaturePadding.Pkcs1 );
			parser.Send( connection.STREAM, message );
			Log( "sent token " + Convert.ToHexString( token ) + " and session key" );
			return Convert.ToHexString( key );
		}

		protected byte[][] Read() {
			byte[][] message = parser.Receive( connection.STREAM );
			X509Certificate2 signer = X509CertificateLoader.LoadCertificate( message[ 0 ] );
			// Checked against the certificate carried in field 0; a bad signature returns null,
			// but a message with fewer than five fields throws instead.
			bool isOk = signer.GetRSAPublicKey().VerifyData( Join( message ), message[ 4 ], hash, RSASignaturePadding.Pkcs1 );
			Log( "received token " + Convert.ToHexString( message[ 2 ] ) + " from " +
				signer.GetNameInfo( X509NameType.SimpleName, false ) + ( isOk ? "" : ": wrong signature" ) );
			return isOk ? message : null;
		}

		protected string Decrypt( byte[][] message, Certificate encCert ) {
			return Convert.ToHexString( encCert.ToX509().GetRSAPrivateKey().Decrypt( message[ 3 ], RSAEncryptionPadding.OaepSHA1 ) );
		}

		protected void Log( string line ) {
			if( DEBUG ) {
				Console.WriteLine( line );
			}
			if( ENABLELOG ) {
				// The lock is static, so actors on separate connections append whole lines to one
				// log file; LOGFILE must be set whenever ENABLELOG is true.
				lock( logLock ) {
					File.AppendAllText( LOGFILE, DateTime.Now + " " + line + Environment.NewLine );
				}
			}
		}

		/// <summary>
		/// Fields 0 to 3 are joined without length prefixes, so fields of 3, 2, 1 and 4 bytes give
		/// 10 bytes.
		/// </summary>
		private static byte[] Join( byte[][] message ) {
			MemoryStream joined = new MemoryStream();
			for( int i = 0; i < 4; i++ ) {
				joined.Write( message[ i ] );
			}
			return joined.ToArray();
		}
	}

	/// <summary>
	/// the server's side: answers an initiator's message
	/// </summary>
	public class Responder : AbstractActor {
		private IDictionary peerTokens;

		public Responder( ClientConnection connection, ref IDictionary peerTokens, string hashAlgorithm, AbstractParser parser )
			: base( connection, hashAlgorithm, parser ) {
			this.peerTokens = peerTokens;
		}

		public override bool EstablishKey( Certificate signCert, Certificate encCert, Certificate peerCert ) {
			byte[][] message = Read();
			if( message == null ) {
				return false;
			}
			string token = Convert.ToHexString( message[ 2 ] );
			// Check and insert share one lock, so two connections offering one token cannot both
			// pass; the token stays recorded even if the decryption below throws.
			lock( peerTokens ) {
				if( new ArrayList( peerTokens.Values ).Contains( token ) ) {
					Log( "refused used token " + token );
					return false;
				}
				peerTokens[ DateTime.Now ] = token;
			}
			SESSIONKEYS.Peer = Decrypt( message, encCert );
			// The reply echoes the peer's token for the initiator to compare, and encrypts the new
			// key to the certificate the peer sent in field 1.
			SESSIONKEYS.Own = Send( signCert, encCert, message[ 2 ], X509CertificateLoader.LoadCertificate( message[ 1 ] ) );
			return true;
		}
	}
}
