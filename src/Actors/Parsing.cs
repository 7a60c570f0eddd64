/*
 * Turns a message of byte-array fields into bytes and back, and frames those bytes on a stream.
 * AbstractParser.Send encodes through a subclass, DER or Base64 inside XML, and passes the result
 * to a forwarder; Receive reverses both steps, so both ends need the same parser and forwarder.
 */
namespace X509.Actors.Parsing {
	using System;
	using System.Collections;
	using System.Formats.Asn1;
	using System.IO;
	using System.Text;
	using System.Xml.Linq;

	public abstract class AbstractForwarder {
		public abstract void Write( Stream stream, byte[] data );
		public abstract byte[] Read( Stream stream );
	}

	public class PlainForwarder : AbstractForwarder {
		public override void Write( Stream stream, byte[] data ) {
			// The 4-byte length is in the machine's byte order, which both ends must share; 16
			// bytes of data go out as 20.
			stream.Write( BitConverter.GetBytes( data.Length ) );
			stream.Write( data );
		}

		public override byte[] Read( Stream stream ) {
			byte[] data = new byte[ 4 ];
			// ReadExactly throws EndOfStreamException if the stream ends before the prefix or the
			// body is complete.
			stream.ReadExactly( data );
			data = new byte[ BitConverter.ToInt32( data ) ];
			stream.ReadExactly( data );
			return data;
		}
	}

	public abstract class AbstractParser {
		protected Encoding encoding;
		private AbstractForwarder forwarder;

		public AbstractParser( Encoding encoding, AbstractForwarder forwarder ) {
			this.encoding = encoding;
			this.forwarder = forwarder;
		}

		protected abstract byte[] Encode( byte[][] message );
		protected abstract ArrayList Decode( byte[] data );

		public void Send( Stream stream, byte[][] message ) {
			forwarder.Write( stream, Encode( message ) );
		}

		public byte[][] Receive( Stream stream ) {
			return (byte[][])Decode( forwarder.Read( stream ) ).ToArray( typeof( byte[] ) );
		}
	}

	public class ASN1Parser : AbstractParser {
		public ASN1Parser( Encoding encoding, AbstractForwarder forwarder ) : base( encoding, forwarder ) {
		}

		protected override byte[] Encode( byte[][] message ) {
			AsnWriter writer = new AsnWriter( AsnEncodingRules.DER );
			writer.PushSequence();
			// Each field becomes one OCTET STRING in a single SEQUENCE, so order and lengths
			// survive with no extra framing.
			foreach( byte[] field in message ) {
				writer.WriteOctetString( field );
			}
			writer.PopSequence();
			return writer.Encode();
		}

		protected override ArrayList Decode( byte[] data ) {
			// Only the outer SEQUENCE is read; any bytes after it are ignored, and an element that
			// is not an OCTET STRING throws.
			AsnReader reader = new AsnReader( data, AsnEncodingRules.DER ).ReadSequence();
			ArrayList message = new ArrayList();
			while( reader.HasData ) {
				message.Add( reader.ReadOctetString() );
			}
			return message;
		}
	}

	public class XmlParser : AbstractParser {
		public XmlParser( Encoding encoding, AbstractForwarder forwarder ) : base( encoding, forwarder ) {
		}

		protected override byte[] Encode( byte[][] message ) {
			XElement root = new XElement( "message" );
			foreach( byte[] field in message ) {
				root.Add( new XElement( "field", Convert.ToBase64String( field ) ) );
			}
			return encoding.GetBytes( root.ToString() );
		}

		protected override ArrayList Decode( byte[] data ) {
			ArrayList message = new ArrayList();
			// Every child element counts as a field, whatever its name, in document order.
			foreach( XElement field in XElement.Parse( encoding.GetString( data ) ).Elements() ) {
				message.Add( Convert.FromBase64String( field.Value ) );
			}
			return message;
		}
	}
}
