/*
 * Checks and creates digital signatures for executables, ZIP packages and text files, and starts
 * processes only after their files pass those checks. Executables go through Windows Authenticode
 * trust via WinVerifyTrust, then their signer Subject is matched against fixed lists. ZIP packages
 * and text files carry a PEM certificate chain and a Base64 RSA signature over a SHA-256 digest;
 * the Sign methods write these, and the Verify methods recompute the digest, check the
 * certificate, then check the signature. Failed chain or Authenticode checks can be overridden by
 * a machine registry flag unless fCA is true, which the Lanralin-prefixed entry points pass.
 * Self-signed ZIP certificates are accepted only when their hash is in a static allow list, set
 * through LoadAllowedSelfSignCertificates or SetAllowedCertificates.
 */
using Lanralin.Windows;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace Lanralin.Utils
{
	public class Security
	{
		/// <summary>
		/// Accepts an executable in three steps. First it needs Authenticode trust, with the
		/// registry override because fCA is left false. Then the certificate details must be
		/// readable. Last, the signer Subject must exactly match an entry in
		/// LanralinSignatureSubjects, or in ExternalSignatureSubjects when external is true. The
		/// first step that fails logs, sets err with a short prefix and returns false.
		/// </summary>
		public static bool VerifyExecutable(string exePath, out string err, bool external = false)
		{
			err = null;
			if (!VerifySignature(exePath, out err))
			{
				Logger.WriteError("Could not verify signature of " + exePath);
				err = "bad signature\n" + err;
				return false;
			}
			// This overwrites err from the previous step. For a file with no recognised
			// certificate extension, it reads the certificate embedded in the Authenticode
			// signature.
			var details = GetCertificateDetails(exePath, out err);
			if (details == null)
			{
				Logger.WriteError("Could not retrieve vertificate details for " + exePath);
				err = "bad cert\n" + err;
				return false;
			}
			// The comparison is whole-string equality on the distinguished name, so a Subject that
			// differs only in spacing or letter case is rejected.
			if (!(external ? ExternalSignatureSubjects : LanralinSignatureSubjects).Contains(details.Subject))
			{
				Logger.WriteError("exe " + exePath + " is signed but not by us? subject = " + details.Subject);
				err = "bad signee";

				return false;
			}
			Logger.WriteVerbose("exe " + exePath + " signature ok for " + details.Subject);

			return true;
		}

		/// <summary>
		/// Decides which start targets skip signature checks: existing directories, absolute http
		/// or https URLs, and names ending in one of the listed document extensions. Everything
		/// else goes to VerifyExecutable, including paths that do not exist.
		/// </summary>
		public static bool NeedValidateFile(string file)
		{
			if (Directory.Exists(file))
				return false;
			// A Windows path such as C:\Tools\app.exe also parses as an absolute URI with the file
			// scheme, so only the scheme test decides here.
			if (Uri.TryCreate(file, UriKind.Absolute, out Uri uri))
			{
				if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
					return false;
			}
			if (file.I().IsMatch(@"\.(jpg|csv|xls|xlsx)$"))
				return false;

			return true;
		}
		/// <summary>
		/// Returns null with err set when verification fails; otherwise the file goes to
		/// Process.Start unchanged. The overloads differ only in how the start arguments are
		/// passed.
		/// </summary>
		public static Process RunProcess(string file, out string err, bool external = false)
		{
			err = null;
			if (NeedValidateFile(file))
			{
				if (!VerifyExecutable(file, out err, external))
					return null;
			}

			return Process.Start(file);
		}
		public static Process RunProcess(string file, string args, out string err, bool external = false)
		{
			err = null;
			if (NeedValidateFile(file))
			{
				if (!VerifyExecutable(file, out err, external))
					return null;
			}

			return Process.Start(file, args);
		}
		/// <summary>
		/// Only psi.FileName is checked; every other setting in psi is passed through as given.
		/// </summary>
		public static Process RunProcess(ProcessStartInfo psi, out string err, bool external = false)
		{
			err = null;

			var file = psi.FileName;

			if (NeedValidateFile(file))
			{
				if (!VerifyExecutable(file, out err, external))
					return null;
			}

			return Process.Start(psi);
		}

		/// <summary>
		/// Authenticode check with a fallback. When WinVerifyTrust rejects the file and fCA is
		/// false, the result becomes IsAllowNoFormalCAVerify. err keeps the WinVerifyTrust message
		/// in either case.
		/// </summary>
		private static bool VerifySignature(string filePath, out string err, bool fCA = false)
		{
			var fs = DoVerifySignature(filePath, out err);
			if (fs)
				return fs;
			if (!fCA)
				fs = IsAllowNoFormalCAVerify();
			return fs;
		}
		/// <summary>
		/// Calls WinVerifyTrust on the path with no UI and revocation checking turned off. A return
		/// of 0 means the embedded signature was accepted. The file info struct is copied into
		/// unmanaged memory because WINTRUST_DATA refers to it only through the pFile pointer.
		/// </summary>
		private static bool DoVerifySignature(string filePath, out string err)
		{
			// ReSharper disable InconsistentNaming
			Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = 
				new Guid("{00AAC56B-CD44-11D0-8CC2-00C04FC295EE}");

			Win32.WINTRUST_FILE_INFO fileInfo = new Win32.WINTRUST_FILE_INFO
			{
				cbStruct = (uint)Marshal.SizeOf(typeof(Win32.WINTRUST_FILE_INFO)),
				pcwszFilePath = filePath,
				hFile = IntPtr.Zero,
				pgKnownSubject = IntPtr.Zero
			};

			Win32.WINTRUST_DATA winTrustData = new Win32.WINTRUST_DATA
			{
				cbStruct = (uint)Marshal.SizeOf(typeof(Win32.WINTRUST_DATA)),
				dwUIChoice = 2 /* WTD_UI_NONE*/,
				fdwRevocationChecks = 0,
				dwUnionChoice = 1 /* WTD_CHOICE_FILE */,
				pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32.WINTRUST_FILE_INFO))),
				dwStateAction = 0,
				dwProvFlags = 0x00000010 /* WTD_REVOCATION_CHECK_NONE */
			};
			err = null;

			try
			{
				// fDeleteOld is false because the block was just allocated and holds no earlier
				// structure to release.
				Marshal.StructureToPtr(fileInfo, winTrustData.pFile, false);

				int result = Win32.WinVerifyTrust(IntPtr.Zero, ref WINTRUST_ACTION_GENERIC_VERIFY_V2, ref winTrustData);

				if (result != 0)
				{
					err = string.Format("WinVerifyTrust failed with error code {0} for file {1}", result, filePath);
				}

				// Any nonzero code counts as failure; err carries the raw code for the log.
				return result == 0; // Success
			}
			finally
			{
				// ReSharper restore InconsistentNaming

				Marshal.FreeHGlobal(winTrustData.pFile);
			}
		}

		/// <summary>
		/// Result of inspecting a certificate: the names and validity dates of the first
		/// certificate found, plus SignedOk from either the Authenticode check or the chain check.
		/// </summary>
		public class CertificateDetails
		{
			public string Subject;
			public string Issuer;
			public DateTime Date;
			public DateTime Expiration;
			public bool SignedOk;
		}
		/// <summary>
		/// Loads certificates by file-name pattern, trying the branches in order: PFX/P12 with an
		/// empty password, a bare certificate file, the PEM entry sign.cer inside a ZIP, the PEM
		/// block of a signed text file, and otherwise the Authenticode certificate of a signed
		/// binary. Details come from certs[0]. SignedOk uses WinVerifyTrust only in the embedded
		/// case and the chain check in all the others. Any exception becomes a null result with err
		/// set.
		/// </summary>
		private static CertificateDetails GetCertificateDetailsInternal(string filePath, bool fCA, out string err, bool debug = false)
		{
			err = null;
			try
			{
				var certs = new List<X509Certificate2>();
				bool signedFile = false;
				if (filePath.I().IsMatch(@"\.(pfx)|(p12)$"))
				{
					certs.Add(new X509Certificate2(filePath, "", X509KeyStorageFlags.Exportable));
				}
				else if (filePath.I().IsMatch(@"\.cert?$"))
				{
					certs.Add(new X509Certificate2(filePath));
				}
				else if (filePath.I().IsMatch(@"\.zip$"))
				{
					using (var zip = new ZipFile(filePath))
					{
						// This fixed entry name matches the certificate entry that SignZipWithCert
						// writes when the base name of signFile is sign; for example, sign.sig
						// pairs with sign.cer.
						var certEntry = zip.GetEntry("sign.cer");
						if (certEntry == null)
							throw new Exception("No certificate found in ZIP file.");
						using (Stream entryStream = zip.GetInputStream(certEntry))
						using (StreamReader sr = new StreamReader(entryStream))
						{
							certs = LoadCertificatesFromPem(sr.ReadToEnd());
						}
					}
				}
				else if (filePath.I().IsMatch(@"\.(txt)|(ace)$"))
				{
					// This is the layout VerifyTextFileIsSigned parses: the text, then every PEM
					// block from the first BEGIN to the last END, then the signature. Only the
					// middle group is used here.
					var dsx = Regex.Match(File.ReadAllText(filePath), @"^(.*?)(-----BEGIN CERTIFICATE-----.*-----END CERTIFICATE-----)(.*?)$", RegexOptions.Singleline);
					if (!dsx.Success)
						throw new Exception("File " + filePath + " is not signed");
					certs = LoadCertificatesFromPem(dsx.Groups[2].Value.Trim());
				}
				else
				{
					// Load the certificate
					certs.Add(new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)));
					// Marks that the certificate came from the file's own Authenticode signature,
					// so SignedOk must be checked against the file rather than against a chain.
					signedFile = true;
				}

				// Reached when a PEM source holds no BEGIN/END blocks, because
				// LoadCertificatesFromPem then returns an empty list.
				if (certs.Count == 0)
				{
					err = "No valid certificate found in the file.";
					return null;
				}

				var d = GetCertificateDetails(certs[0]);
				// fCA is passed through, so the Lanralin variant refuses the registry override
				// here as well.
				d.SignedOk = signedFile ? VerifySignature(filePath, out err, fCA) : VerifyCertificatesUsingCAStore(certs, out err, fCA, debug);
				return d;
			}
			catch (Exception ex)
			{
				err = "Error retrieving certificate details: " + ex.Message;
				return null;
			}
		}
		// ====== Usage ======
		public static CertificateDetails GetCertificateDetails(string filePath, out string err, bool debug = false)
		{
			return GetCertificateDetailsInternal(filePath, false, out err, debug);
		}
		/// <summary>
		/// Same as GetCertificateDetails but with fCA true, so a failed chain or Authenticode check
		/// is never overridden by the registry flag.
		/// </summary>
		public static CertificateDetails LanralinGetCertificateDetails(string filePath, out string err, bool debug = false)
		{
			return GetCertificateDetailsInternal(filePath, true, out err, debug);
		}
		/// <summary>
		/// The dates are read back by parsing the certificate's date strings with DateTime.Parse; a
		/// string that fails to parse throws.
		/// </summary>
		private static CertificateDetails GetCertificateDetails(X509Certificate2 cert)
		{
			return new CertificateDetails() {
				Subject = cert.Subject,
				Issuer = cert.Issuer,
				Date = DateTime.Parse(cert.GetEffectiveDateString()),
				Expiration = DateTime.Parse(cert.GetExpirationDateString())
			};
		}

		/// <summary>
		/// Returns null instead of throwing when the dates cannot be parsed.
		/// </summary>
		private static DateTime? GetCertificateIssueDate(X509Certificate2 cert)
		{
			try
			{
				var d = GetCertificateDetails(cert);
				return d.Date;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// A pfxPath containing 40 hex digits is treated as a thumbprint. It is looked up in the
		/// current user's personal store, and the first match with a private key is kept. Any other
		/// value is opened as a PFX file with the password. The method returns false only when the
		/// store search finds nothing; a bad PFX file throws instead.
		/// </summary>
		private static bool TryGetCertificateDetails(string pfxPath, string password, out X509Certificate2 cert)
		{
			cert = null;
			if (pfxPath.I().IsMatch("[a-fA-F0-9]{40}"))
			{
				var stores = new X509Store(StoreName.My, StoreLocation.CurrentUser);
				stores.Open(OpenFlags.ReadOnly);
				//Find the certificate using Thumbprint of the Certificate.
				cert = stores.Certificates.Find(X509FindType.FindByThumbprint, pfxPath, false).OfType<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey);
			}
			else
			{
				// Load certificate from PFX file
				cert = new X509Certificate2(pfxPath, password, X509KeyStorageFlags.Exportable);
			}
			return cert != null;
		}
		/// <summary>
		/// Hashes every non-directory entry into a line of the form name:sha256:size, sorts the
		/// lines by name, joins them with \n and hashes the result again with SHA-256. That digest
		/// is RSA-signed with PKCS#1 v1.5 padding. The Base64 signature is stored as signFile and
		/// the PEM chain as the matching .cer entry. Returns false without changing the archive if
		/// either entry already exists; throws when no certificate is found.
		/// </summary>
		public static bool SignZipWithCert(string zipPath, string pfxPath, string password, string signFile)
		{
			X509Certificate2 cert = null;
			// Load the certificate _with_ private key
			if (!TryGetCertificateDetails(pfxPath, password, out cert))
			{
				throw new Exception("Unable to get RSA private key from certificate");
			}
			else
			{
				RSA privateKey = cert.GetRSAPrivateKey();
				String pemString = ExportCertificateAsPEM(cert);

				using (var zip = new ZipFile(File.Open(zipPath, FileMode.Open, FileAccess.ReadWrite)))
				{
					// signFile may already exist?
					var certFile = Path.GetFileNameWithoutExtension(signFile) + ".cer";
					// This check is needed because the manifest below does not exclude these
					// names, while VerifyZipInternal does. An existing entry with either name
					// would be hashed here and skipped there, so the signature could never verify.
					if (zip.FindEntry(signFile, true) >= 0 || zip.FindEntry(certFile, true) >= 0)
						return false;

					// Compute hash of all entries
					var lines = zip.Cast<ZipEntry>()
										.Where(e => !e.IsDirectory)
										.OrderBy(e => e.Name) // Ensure consistent hash order
										.Select(e => $"{e.Name}:{GetFileHash(zip, e)}:{e.Size}")
										.ToArray();  // Force execution

					// For example, entries b.txt (5 bytes) and a.txt (3 bytes) give the text
					// a.txt:<hex>:3\nb.txt:<hex>:5, and the SHA-256 of that text is what gets
					// signed. VerifyZipInternal sorts with the same default comparison, so both
					// sides build the same sequence.
					byte[] contentToSign = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", lines)));

					// Sign the hash
					byte[] signature = privateKey.SignHash(contentToSign, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

					var srcFileDate = DateTime.Now;
					var f = new ZipEntry(signFile) { DateTime = srcFileDate };
					var ff = new ZipEntry(certFile) { DateTime = srcFileDate };

					// Both new entries are added in one BeginUpdate/CommitUpdate batch and take
					// effect when the update is committed.
					zip.BeginUpdate();

					zip.Add(new StringDataSource(Convert.ToBase64String(signature)), f.Name);
					zip.Add(new StringDataSource(pemString), ff.Name);

					zip.CommitUpdate();
				}
				return true;
			}
		}
		// Function to sign a file with text content
		public static bool SignTextFileWithCert(string txtPath, string pfxPath, string password)
		{
			// Signs a text file in place. The SHA-256 digest of the content, with trailing
			// whitespace trimmed, is RSA-signed. Then a newline, the PEM chain, another newline
			// and the Base64 signature are appended. A file that already contains a PEM header is
			// refused with false; a missing certificate throws.
			var filteredContent = File.ReadAllText(txtPath);
			if (filteredContent.Contains("-----BEGIN CERTIFICATE-----"))
			{
				Logger.WriteError("Unable to sign file " + txtPath + " - already signed?");
				return false; // Already signed
			}
			X509Certificate2 cert = null;
			// Load the certificate _with_ private key
			if (!TryGetCertificateDetails(pfxPath, password, out cert))
			{
				throw new Exception("Unable to get RSA private key from certificate");
			}
			else
			{
				RSA privateKey = cert.GetRSAPrivateKey();
				// The TrimEnd in the hash below matters. The appended block starts with \n, and
				// the verifier trims the text before the PEM block the same way. For example,
				// "a=1\n" is hashed as "a=1"; after signing, the verifier finds "a=1\n\n" before
				// the block and trims it back to "a=1".
				String pemString = ExportCertificateAsPEM(cert);

				// Compute SHA-256 hash of the text file
				byte[] txtHash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(filteredContent.TrimEnd()));

				// Sign the hash with the private key           
				byte[] txtSignature = privateKey.SignHash(txtHash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

				// Append the signature in Base64 and cert            
				filteredContent = filteredContent + "\n" + pemString + "\n" + Convert.ToBase64String(txtSignature);

				File.WriteAllText(txtPath, filteredContent);
			}
			return true;
		}

		/// <summary>
		/// Writes the signing certificate and its issuers as PEM blocks, leaf first, built from the
		/// local stores with expiry ignored. A self-signed root is left out only when the chain has
		/// more than one element. A leaf, intermediate and root give two blocks, while a lone
		/// self-signed certificate gives one block for itself.
		/// </summary>
		private static string ExportCertificateAsPEM(X509Certificate2 cert)
		{
			using (var chain = new X509Chain())
			{
				// Configure chain policy (adjust as needed)
				chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck; // Skip revocation checks if CRL/OCSP isn't available
				chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;

				// Build the chain using the certificate's local store
				chain.Build(cert);

				// Determine the root CA certificate
				var rootCert = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;

				// Check if root CA is self-signed (exclude it from output, unless it is the signing certificate itself)
				bool rootIsSelfSigned = rootCert.Subject == rootCert.Issuer && chain.ChainElements.Count > 1;

				var pemBuilder = new StringBuilder();
				for (int i = 0; i < chain.ChainElements.Count - (rootIsSelfSigned ? 1 : 0); i++) // Exclude self-signed root
				{
					string base64Content = Convert.ToBase64String(chain.ChainElements[i].Certificate.RawData);
					pemBuilder.AppendLine("-----BEGIN CERTIFICATE-----");
					pemBuilder.AppendLine(FormatBase64WithLineBreaks(base64Content, 64));
					pemBuilder.AppendLine("-----END CERTIFICATE-----");
				}

				return pemBuilder.ToString();
			}
		}

		/// <summary>
		/// Returns the uppercase hex SHA-256 of the certificate written as one PEM block with
		/// Environment.NewLine line ends. That is the layout ExportCertificateAsPEM uses for each
		/// block, and the same hex form GetFileHash returns and IsCertOk looks up.
		/// </summary>
		public static string GetCertHash(string pfxPath, string password)
		{
			X509Certificate2 cert = null;
			// Load the certificate _with_ private key
			if (!TryGetCertificateDetails(pfxPath, password, out cert))
			{
				throw new Exception("Unable to get RSA private key from certificate");
			}
			else
			{
				var chaintoexport = "-----BEGIN CERTIFICATE-----" + Environment.NewLine + FormatBase64WithLineBreaks(Convert.ToBase64String(cert.Export(X509ContentType.Cert)), 64) + Environment.NewLine + "-----END CERTIFICATE-----" + Environment.NewLine;
				return BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(chaintoexport))).Replace("-", "");
			}
		}
		/// <summary>
		/// Splits the text into lines of lineLength, with a newline after each line except the
		/// last. For example, 130 characters at length 64 give lines of 64 and 64 characters, then
		/// the last 2 characters with no trailing newline, so callers can add their own line end.
		/// </summary>
		private static string FormatBase64WithLineBreaks(string input, int lineLength = 64)
		{
			var pemBuilder = new StringBuilder();
			for (int i = 0; i < input.Length; i += lineLength)
			{
				if ((i + lineLength) < input.Length)
					pemBuilder.AppendLine(input.Substring(i, lineLength));
				else
					pemBuilder.Append(input.Substring(i));
			}
			return pemBuilder.ToString();
		}

		/// <summary>
		/// Returns the uppercase hex SHA-256 of an entry's decompressed content, with the dashes
		/// removed; for example, AB-CD becomes ABCD. Non-file entries give null.
		/// </summary>
		private static string GetFileHash(ZipFile zip, ZipEntry entry)
		{
			if (!entry.IsFile)
			{
				return null; // Skip directories
			}

			using (var stream = zip.GetInputStream(entry))
			using (var sha256 = SHA256.Create())
			{
				return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
			}
		}

		/// <summary>
		/// The public entry points differ only in fCA. The Lanralin variant passes true, so a
		/// failed chain build is final instead of falling back to the registry flag.
		/// </summary>
		public static bool VerifyZip(string zipPath, string signFile, out string err, bool allowSelfSign = true, string password = null)
		{
			return VerifyZipInternal(zipPath, signFile, out err, allowSelfSign, password, false);
		}
		public static bool LanralinVerifyZip(string zipPath, string signFile, out string err, bool allowSelfSign = true, string password = null)
		{
			return VerifyZipInternal(zipPath, signFile, out err, allowSelfSign, password, true);
		}
		/// <summary>
		/// Verifies a ZIP written by SignZipWithCert. It rebuilds the manifest digest from all
		/// entries except signFile and its .cer partner, loads the PEM chain from the .cer entry,
		/// and requires the leaf Subject to be in LanralinSignatureSubjects. A self-signed
		/// certificate must be allowed and its .cer entry hash must be in AllowedCertificates; any
		/// other certificate must build a chain and pass the issue-date check. Only then is the
		/// stored signature checked against the digest with the leaf's RSA key. Any exception
		/// returns false with an exception message, including a .cer entry that has no PEM blocks.
		/// </summary>
		private static bool VerifyZipInternal(string zipPath, string signFile, out string err, bool allowSelfSign = true, string password = null, bool fCA = false)
		{
			err = null;
			try
			{
				// Step 1: Compute the SHA-256 hash of the contents of the other ZIP entries

				using (var rsa = new RSACryptoServiceProvider())
				using (ZipFile zip = new ZipFile(File.OpenRead(zipPath)))
				{
					zip.Password = password; // If you have a password

					// Derives the certificate entry name the same way SignZipWithCert does; for
					// example, sign.sig pairs with sign.cer.
					var certFile = Path.GetFileNameWithoutExtension(signFile) + ".cer";

					// Bundle all entry hashes together
					var lines = zip.Cast<ZipEntry>()
									.Where(e => !e.IsDirectory && !e.Name.Equals(signFile, StringComparison.OrdinalIgnoreCase)
										&& !e.Name.Equals(certFile, StringComparison.OrdinalIgnoreCase))
									.OrderBy(e => e.Name) // Ensure consistent hash order
									.Select(e => $"{e.Name}:{GetFileHash(zip, e)}:{e.Size}")
									.ToArray();  // Force execution

					// Leaving out the two signature entries reproduces the set of entries that
					// existed when SignZipWithCert hashed the archive, since it adds them only
					// after signing.
					byte[] contentToVerify = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", lines)));


					var certEntry = zip.GetEntry(certFile);
					if (certEntry == null)
					{
						err = "missing certificate";
						Logger.WriteError("VerifyZip: Certificate missing in " + zipPath);
						return false;
					}
					string signedHash;
					using (Stream entryStream = zip.GetInputStream(certEntry))
					using (StreamReader sr = new StreamReader(entryStream))
					{
						signedHash = sr.ReadToEnd(); // Read the content
					}
					// The allow list is keyed on the hash of the stored .cer entry bytes, not on
					// the certificate thumbprint.
					var zipHash = GetFileHash(zip, certEntry);
					var ls = LoadCertificatesFromPem(signedHash);
					var cer = ls.FirstOrDefault();
					// A certificate counts as self-signed when its Subject and Issuer strings are
					// equal.
					bool isSelfSign = cer.Subject == cer.Issuer;
					// Only the product's own subject list is accepted here; the external list used
					// for executables does not apply to ZIPs.
					if (!LanralinSignatureSubjects.Contains(cer.Subject))
					{
						err = "unsupported certificate";
						Logger.WriteError("VerifyZip: Bad Signature subject in " + zipPath + " (" + cer.Subject + ")");
						return false;
					}
					else if (isSelfSign)
					{
						if (!allowSelfSign)
						{
							err = "self-sign prohibited";
							Logger.WriteError("VerifyZip: Self Sign certificate not allowed in " + zipPath);
							return false;
						}
						// AllowedCertificates is empty until one of the loaders runs, so with no
						// list loaded, every self-signed ZIP fails here.
						if (!IsCertOk(zipHash))
						{
							err = "bad self-sign cert";
							Logger.WriteError("VerifyZip: bad self sign certificate in " + zipPath);
							return false;
						}
					}
					else if (!VerifyCertificatesUsingCAStore(ls, out err, fCA))
					{
						// The chain check receives fCA, so for VerifyZip a failed chain build can
						// still pass through the registry flag.
						Logger.WriteError("VerifyZip: bad certificate in " + zipPath + "\n" + err);
						err = "bad certificate:\n" + err;
						return false;
					}
					else
					{
						// The issue-date check runs only for CA-chained certificates; self-signed
						// ones depend on the allow list instead.
						var dt = GetCertificateIssueDate(cer);
						if (dt < MinLanralinCertificateIssueDate)
						{
							err = "old certificate";
							Logger.WriteError($"VerifyZip: old certificate in {zipPath} ({dt})");
							return false;
						}
					}

					// The signature entry is looked up only after the certificate passes, so a ZIP
					// with a bad certificate reports the certificate error rather than a missing
					// signature.
					var Entry = zip.GetEntry(signFile);
					if (Entry == null)
					{
						err = "missing signature";
						Logger.WriteError("VerifyZip: Signature missing in " + zipPath);
						return false;
					}
					string signature;
					using (Stream entryStream = zip.GetInputStream(Entry))
					using (StreamReader sr = new StreamReader(entryStream))
					{
						signature = sr.ReadToEnd(); // Read the signature
						byte[] signatureBytes = Convert.FromBase64String(signature);
						// The public key comes from the same leaf certificate whose subject and
						// chain were just checked, so a signature made with any other key fails
						// VerifyHash.
						rsa.ImportParameters(ExtractRSAPublicKeyFromCer(cer));
						// Passing the SHA-256 OID to RSACryptoServiceProvider.VerifyHash uses
						// PKCS#1 v1.5 padding, which matches SignHash in SignZipWithCert.
						if (!rsa.VerifyHash(contentToVerify, CryptoConfig.MapNameToOID("SHA256"), signatureBytes))
						{
							err = "bad sign hash";
							Logger.WriteError("VerifyZip: bad sign hash in " + zipPath);
							return false;
						}
					}
				}

				Logger.WriteVerbose("Zip file " + zipPath + " verified successfully");
				return true;
			}
			catch (Exception E)
			{
				err = "exception: " + E.Message;
				Logger.WriteException(E, "Exception while verifying zip file " + zipPath);
				return false;
			}
		}
		/// <summary>
		/// As with the ZIP pair, the two public wrappers differ only in fCA.
		/// </summary>
		public static bool VerifyTextFileIsSigned(string fileName, out string text, out string err, bool allowSelfSign = true)
		{
			return VerifyTextFileIsSigned(fileName, out text, out err, allowSelfSign, false);
		}
		public static bool LanralinVerifyTextFileIsSigned(string fileName, out string text, out string err, bool allowSelfSign = true)
		{
			return VerifyTextFileIsSigned(fileName, out text, out err, allowSelfSign, true);
		}
		/// <summary>
		/// Verifies a file written by SignTextFileWithCert and returns its original text through
		/// text. The file is split into text, PEM chain and signature, and trailing whitespace is
		/// trimmed from the text before hashing. Self-signed certificates are always refused here.
		/// After that, the chain and issue-date checks run as they do for ZIPs, and finally the
		/// signature is checked with the leaf's RSA key. text is set as soon as the layout parses,
		/// even if a later check fails.
		/// </summary>
		private static bool VerifyTextFileIsSigned(string fileName, out string text, out string err, bool allowSelfSign = true, bool fCA = false)
		{
			err = null;
			text = null;
			try
			{
				var content = File.ReadAllText(fileName);
				// The lazy first group stops at the first BEGIN line and the greedy middle group
				// runs to the last END line. A multi-certificate chain therefore stays in one
				// group, and the trailing group holds only the Base64 signature.
				var dsx = Regex.Match(content, @"^(.*?)(-----BEGIN CERTIFICATE-----.*-----END CERTIFICATE-----)(.*?)$", RegexOptions.Singleline);
				if (!dsx.Success)
				{
					err = "not signed";
					Logger.WriteError("file " + fileName + " not signed.");
					return false;
				}
				// TrimEnd removes the newline that SignTextFileWithCert inserts before the PEM
				// block, matching the TrimEnd it applied before hashing.
				text = dsx.Groups[1].Value.TrimEnd();
				var certStr = dsx.Groups[2].Value.Trim();
				var signStr = dsx.Groups[3].Value.Trim();

				byte[] contentToVerify = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text));

				using (var rsa = new RSACryptoServiceProvider())
				{
					var ls = LoadCertificatesFromPem(certStr);
					var cer = ls.FirstOrDefault();
					bool isSelfSign = cer.Subject == cer.Issuer;
					if (!LanralinSignatureSubjects.Contains(cer.Subject))
					{
						err = "bad cert subject";
						Logger.WriteError("Bad Signature subject in certificate in file " + fileName);
						return false;
					}
					else if (isSelfSign)
					{
						err = "self-sign prohibited";
						Logger.WriteError("Self Sign certificate not allowed in file " + fileName);
						return false;
					}
					else if (!VerifyCertificatesUsingCAStore(ls, out err, fCA))
					{
						Logger.WriteError("bad certificate in file " + fileName + "\n" + err);
						err = "bad cert\n" + err;
						return false;
					}
					else
					{
						var dt = GetCertificateIssueDate(cer);
						if (dt < MinLanralinCertificateIssueDate)
						{
							err = "old certificate";
							Logger.WriteError($"old certificate in {fileName} ({dt})");
							return false;
						}
					}
					rsa.ImportParameters(ExtractRSAPublicKeyFromCer(cer));
					// Convert.FromBase64String throws on a malformed signature, and the catch
					// turns that into an exception error.
					if (!rsa.VerifyHash(contentToVerify, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signStr)))
					{
						err = "bad hash";
						Logger.WriteError("bad sign hash in file " + fileName);
						return false;
					}
				}

				Logger.WriteVerbose("Text file " + fileName + " verified successfully");
				return true;
			}
			catch (Exception E)
			{
				err = "exception: " + E.Message;
				Logger.WriteException(E, "Exception while verifying text file " + fileName);
				return false;
			}
		}

		/// <summary>
		/// Loads the self-signed allow list from a signed text file. The file must first pass
		/// VerifyTextFileIsSigned with fCA false, and then each line of its text is cut down to its
		/// first space-separated token. The result replaces AllowedCertificates entirely; on
		/// failure, the previous list stays.
		/// </summary>
		public static bool LoadAllowedSelfSignCertificates(string fileName, out string err)
		{
			try
			{
				if (!VerifyTextFileIsSigned(fileName, out var content, out err, true))
				{
					Logger.WriteError("LoadAllowedSelfSignCertificates: failed to verify " + fileName);
					return false;
				}
				var lines = content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None).ToArray();
				for (int i = 0; i < lines.Length; i++)
				{
					// For example, a line "ABCD1234 build server" becomes "ABCD1234". A line
					// without a space is kept whole, and blank lines stay as empty entries.
					lines[i] = lines[i].RxReplace(@"^([^ ]+) .*$", "$1");
				}
				AllowedCertificates = lines;
				Logger.WriteVerbose($"LoadAllowedSelfSignCertificates: loaded {lines.Length} allowed certificate hashes");
				return true;
			}
			catch (Exception E)
			{
				err = "exception: " + E.Message;
				Logger.WriteException(E, "Exception while loading self sign certificate hashes from " + fileName);
				return false;
			}
		} 
		/// <summary>
		/// Replaces the allow list outright. Entries must be uppercase hex SHA-256 strings like
		/// those GetCertHash returns, because IsCertOk uses exact string equality.
		/// </summary>
		public static void SetAllowedCertificates(IEnumerable<string> allowedCertificates)
		{
			AllowedCertificates = allowedCertificates.ToArray();
		}
		public static void SetAllowedCertificates(string cert)
		{
			AllowedCertificates = new string[] { cert };
		}

		/// <summary>
		/// Exports only the public parameters; the RSA object is disposed once they have been
		/// copied into the returned struct.
		/// </summary>
		private static RSAParameters ExtractRSAPublicKeyFromCer(X509Certificate2 cert)
		{
			using (RSA rsa = cert.GetRSAPublicKey())
			{
				if (rsa == null)
				{
					throw new Exception("The certificate does not contain an RSA public key.");
				}

				return rsa.ExportParameters(false);
			}
		}
		/// <summary>
		/// Exact Subject strings accepted for the product's own signatures, including their spacing
		/// and letter case.
		/// </summary>
		private static string[] LanralinSignatureSubjects = new[] { 
			"CN=Sample Vendor  ( S.V) L.t.d, O=Sample Vendor  ( S.V) L.t.d, L=SAMPLE CITY, C=IL", 
			"CN=SAMPLE VENDOR (S.V.) LTD, O=SAMPLE VENDOR (S.V.) LTD, L=SAMPLE CITY, C=IL" };
		/// <summary>
		/// Subjects accepted for executables started with external set to true.
		/// </summary>
		private static string[] ExternalSignatureSubjects = new[] { 
			"CN=Add-in Express, O=Add-in Express, L=Homel, S=Homelskaya, C=BY",
			"CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US"};
		/// <summary>
		/// Shared across the process. Each setter assigns a new array instead of editing the
		/// current one.
		/// </summary>
		private static string[] AllowedCertificates = new string[] { };
		/// <summary>
		/// Public and writable, so callers can move the cutoff. CA-chained ZIPs and text files
		/// whose certificate was issued before this date are rejected.
		/// </summary>
		public static DateTime MinLanralinCertificateIssueDate = new DateTime(2025, 1, 1);

		private static bool IsCertOk(string hash)
		{
			return AllowedCertificates.Contains(hash);
		}
		/// <summary>
		/// Decodes each BEGIN/END CERTIFICATE block in order after stripping line breaks. Text with
		/// no blocks yields an empty list, and malformed Base64 throws FormatException to the
		/// caller.
		/// </summary>
		public static List<X509Certificate2> LoadCertificatesFromPem(string pemString)
		{
			var certs = new List<X509Certificate2>();

			var matches = Regex.Matches(pemString, @"-----BEGIN CERTIFICATE-----(.*?)-----END CERTIFICATE-----", RegexOptions.Singleline);

			foreach (Match match in matches)
			{
				var base64Cert = match.Groups[1].Value.Replace("\r", "").Replace("\n", "").Trim();
				byte[] certBytes = Convert.FromBase64String(base64Cert);
				certs.Add(new X509Certificate2(certBytes));
			}

			return certs; // First one is the signing certificate, last one is Root CA
		}

		/// <summary>
		/// Builds a chain for certs[0], using the remaining certificates as helpers, with
		/// revocation off and expiry ignored. If the list ends in a self-signed root, that root is
		/// dropped, so trust has to come from the machine's own roots. When nothing remains, the
		/// LocalMachine Root store is copied into the extra store instead. A failed build falls
		/// back to the registry flag unless fCA is true. With debug set, err is always filled with
		/// chain statuses and per-element details.
		/// </summary>
		private static bool VerifyCertificatesUsingCAStore(List<X509Certificate2> certs, out string error, bool fCA = false, bool debug = false)
		{
			if (certs == null || certs.Count == 0)
			{
				error = "No certificates provided for verification.";
				return false;
			}

			X509Certificate2 signingCert = certs[0]; // First cert is the signing certificate
			// For example, a PEM with a leaf, an intermediate and a self-signed root leaves only
			// the intermediate here, while a PEM with just a leaf leaves nothing.
			var intermediateCerts = certs.Skip(1).ToList(); // The rest will be added as extra in the chain b0=who signed b0 b1=who signed b1 ...
															// If last in the chain == root_cert (subject == issuer) skip it - we need to use OUR CA...
			if (intermediateCerts.Count > 0 && intermediateCerts[intermediateCerts.Count - 1].Subject == intermediateCerts[intermediateCerts.Count - 1].Issuer)
				intermediateCerts.RemoveAt(intermediateCerts.Count - 1);
			error = null;
			using (X509Chain chain = new X509Chain())
			{
				// The LocalMachine roots are copied into ExtraStore only when the file supplied no
				// intermediates.
				if (intermediateCerts.Count > 0)
				{
					// Add intermediate CAs to the chain
					foreach (var intermediateCert in intermediateCerts)
					{
						chain.ChainPolicy.ExtraStore.Add(intermediateCert);
					}
				}
				else
				{
					// Load certificates from the system's CA store
					using (X509Store caStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
					{
						caStore.Open(OpenFlags.ReadOnly);
						foreach (X509Certificate2 ca in caStore.Certificates)
						{
							chain.ChainPolicy.ExtraStore.Add(ca);
						}
					}
				}

				// Configure chain policy
				chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck; // Skip revocation checks if CRL/OCSP isn't available
				chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
				chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
				var isValid = chain.Build(signingCert);
				// When fCA is true, the registry override is never consulted.
				if (!isValid && !fCA)
					isValid = IsAllowNoFormalCAVerify();
				if (isValid && !debug)
					return true;

				// Reached on failure or in debug mode. On a debug success, err still lists the
				// statuses even though the method returns true.
				error = "checking chains:\n";
				foreach (X509ChainStatus status in chain.ChainStatus)
				{
					error += $"{status.Status}: {status.StatusInformation}\n";
				}

				if (debug)
				{
					error += "Chain elements:\n";
					for (int i = 0; i < chain.ChainElements.Count; i++)
					{
						var elem = chain.ChainElements[i];
						error += $"Chain Element {i}:\n";
						error += "  Subject: " + elem.Certificate.Subject + "\n";
						error += "  Issuer : " + elem.Certificate.Issuer + "\n";
						error += "  Thumbprint: " + elem.Certificate.Thumbprint + "\n";
						error += $"  Status count: {elem.ChainElementStatus.Length}\n";
						foreach (var status in elem.ChainElementStatus)
						{
							error += $"    - {status.Status}: {status.StatusInformation}\n";
						}
					}
				}

				return isValid;
			}
		}

		/// <summary>
		/// Reads NoCAVerify from a fixed key under HKLM SOFTWARE in the 64-bit registry view. A
		/// nonzero DWORD or the string "1" turns it on. A missing key or value, any other value
		/// type, or any exception gives false.
		/// </summary>
		public static bool IsAllowNoFormalCAVerify()
		{
			try
			{
				using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
				{
					if (baseKey == null)
						return false;
					else
					{

						using (var subKey = baseKey.OpenSubKey(@"SOFTWARE\Solvelin"))
						{
							if (subKey == null)
								return false;
							object value = subKey.GetValue("NoCAVerify");
							if (value == null)
								return false;
							// A boxed REG_DWORD arrives as int; a REG_QWORD would come back as
							// long and fall through to the unknown-value path.
							if (value is int) // REG_DWORD
							{
								int dwordValue = (int)value;
								return dwordValue != 0;
							}
							else if (value is string) // REG_SZ
							{
								return ((string)value == "1");
							}
							Logger.WriteError("Error on reading verify registry key - unknown value");
							return false;
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.WriteException(e, "Error on reading verify registry key");
				return false;
			}
		}
	}
}
