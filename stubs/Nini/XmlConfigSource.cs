// Stand-in for Nini's XmlConfigSource, which no registry serves: what X509Server calls.
namespace Nini.Util {
}

namespace Nini.Config {
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml.Linq;

	public interface IConfig {
		void Set( string key, object value );
		string GetString( string key );
		int GetInt( string key );
	}

	public class XmlConfigSource {
		/// <summary>
		/// Indexing an unknown section name throws KeyNotFoundException here, where Nini's
		/// ConfigCollection returns null.
		/// </summary>
		public Dictionary<string, IConfig> Configs = new Dictionary<string, IConfig>();

		public XmlConfigSource() {
		}

		public XmlConfigSource( string file ) {
			foreach( XElement section in XElement.Load( file ).Elements( "Section" ) ) {
				IConfig config = AddConfig( (string)section.Attribute( "Name" ) );
				foreach( XElement key in section.Elements( "Key" ) ) {
					config.Set( (string)key.Attribute( "Name" ), (string)key.Attribute( "Value" ) );
				}
			}
		}

		public IConfig AddConfig( string name ) {
			return Configs[ name ] = new Config();
		}

		public void Save( string file ) {
			new XElement( "Nini", Configs.Select( config => new XElement( "Section", new XAttribute( "Name", config.Key ),
				( (Config)config.Value ).Select( key => new XElement( "Key", new XAttribute( "Name", key.Key ), new XAttribute( "Value", key.Value ) ) ) ) ) ).Save( file );
		}

		class Config : Dictionary<string, string>, IConfig {
			public void Set( string key, object value ) {
				this[ key ] = value.ToString();
			}

			public string GetString( string key ) {
				return ContainsKey( key ) ? this[ key ] : null;
			}

			public int GetInt( string key ) {
				return int.Parse( GetString( key ) );
			}
		}
	}
}
