// Stand-in for Mentalis.org's Certificate, which no registry serves: handed on to X509Certificate2.
namespace Org.Mentalis.Security.Certificates {
	using System.Security.Cryptography.X509Certificates;

	public class Certificate {
		private X509Certificate2 certificate;

		private Certificate( X509Certificate2 certificate ) {
			this.certificate = certificate;
		}

		public static Certificate CreateFromPfxFile( string file, string password, bool exportable ) {
			return new Certificate( X509CertificateLoader.LoadPkcs12FromFile( file, password,
				exportable ? X509KeyStorageFlags.Exportable : X509KeyStorageFlags.DefaultKeySet ) );
		}

		public static Certificate CreateFromCerFile( string file ) {
			return new Certificate( X509CertificateLoader.LoadCertificateFromFile( file ) );
		}

		public string GetName() {
			return certificate.GetNameInfo( X509NameType.SimpleName, false );
		}

		public X509Certificate2 ToX509() {
			return certificate;
		}
	}
}
