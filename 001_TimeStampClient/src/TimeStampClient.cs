/*
 * Requests RFC 3161 time stamps over HTTP and checks saved responses against a document, all
 * driven from this Windows Forms window. To stamp, it hashes a chosen file or a fixed test message
 * with the selected algorithm and builds a BouncyCastle request. It posts the request to the
 * configured URL, validates the reply against that request and collects the token's fields into a
 * TSAInfo for display, optionally repeating the cycle to report timing figures. To verify, it
 * parses a saved response the same way, checks its CMS signature, re-hashes the document with the
 * token's imprint algorithm, compares the digests and looks up the signer's serial number in the
 * CRL named by its certificate. The form's controls are the shared state every method reads, and
 * they are filled from saved settings at start-up and written back on quit.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;

namespace TimeStampClient {
	public partial class TimeStampClient : Form {

		/// <summary>
		/// Shown in place of any token field that is absent or that throws when read, and returned
		/// by Byte2String when conversion fails.
		/// </summary>
		const string _UNAVAILABLE_ = "Unavailable";

		/// <summary>
		/// Fixed bytes hashed in place of a file when the test-message option is selected, so every
		/// such request carries the same imprint.
		/// </summary>
		byte[] _TEST_MESSAGE_ = new byte[] {
			0x54, 0x65, 0x73, 0x74, 0x20, 0x4D, 0x65, 0x73, 0x73, 0x61, 0x67, 0x65
		};

		/// <summary>
		/// Designer controls must exist before LoadConfiguration writes the saved values into them.
		/// </summary>
		public TimeStampClient() {
			InitializeComponent();

            try {
                // OR-ing adds TLS 1.2 to whatever protocols are already enabled instead of
                // replacing them; a failure here is ignored and start-up continues.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            } catch {
            }
            LoadConfiguration(false);
		}
		
		/// <summary>
		/// Returns the DER token and hands back the status, the status text and the raw response
		/// bytes through the out parameters; every failure is rethrown as one exception whose
		/// message carries the inner message.
		/// </summary>
		private byte[] GetTimestampToken(byte[] imprint, out int responseStatus, out string responseString, out byte[] tsaResponse) {
			try {
				// The Oid constructor resolves the combo box's name to its dotted value, which the
				// generator needs as the imprint algorithm.
				string hashAlgorithm = new System.Security.Cryptography.Oid(comboBoxHashAlgorithm.Text).Value;

				TimeStampRequestGenerator xTimeStampRequestGenerator = new TimeStampRequestGenerator();
				// Asks the server to embed its certificate in the token; verification later reads
				// it from SignerInfos[0].Certificate.
				xTimeStampRequestGenerator.SetCertReq(true);
				if (checkBoxRequiresPolicyOid.Checked)
					xTimeStampRequestGenerator.SetReqPolicy(textBoxPolicyOid.Text);

				TimeStampRequest xTimeStampRequest = null;

				if (checkBoxIncludeNonce.Checked) {
					// The current tick count serves as the nonce, and Validate later requires the
					// response to echo the same value.
					BigInteger nonce = BigInteger.ValueOf(System.DateTime.Now.Ticks);
					xTimeStampRequest = xTimeStampRequestGenerator.Generate(hashAlgorithm, imprint, nonce);
				} else
					xTimeStampRequest = xTimeStampRequestGenerator.Generate(hashAlgorithm, imprint);

				// Runs the blocking HTTP exchange on the caller's thread.
				byte[] tsaResponseBytes = GetTSAResponse(xTimeStampRequest.GetEncoded());
				tsaResponse = tsaResponseBytes;

				if (checkBoxSaveTSRespFile.Checked) // Save the timestamp response without any modifications
					System.IO.File.WriteAllBytes(textBoxSaveTSRespFile.Text, tsaResponse);

				// The bytes are saved before parsing, so a response that later fails validation
				// still ends up on disk.
				TimeStampResponse response = new TimeStampResponse(tsaResponseBytes);

				// BouncyCastle throws here if the response does not match the request, for example
				// a different imprint or nonce; the outer catch wraps that exception.
				response.Validate(xTimeStampRequest);

				object failInfo = response.GetFailInfo();

				responseStatus = response.Status;
				responseString = response.GetStatusString();

				// Throws only when the status is non-zero and either a failure info is present or
				// the token is missing; a zero status passes straight through.
				if (((failInfo != null) || (response.TimeStampToken == null)) && (response.Status != 0))
					throw new System.Exception("Invalid Time Stamp Response.\r\n\r\nStatus code: " + response.Status + "\r\nStatus info: " + response.GetStatusString());

				return response.TimeStampToken.GetEncoded();
			} catch (System.Exception ex) {
				throw new System.Exception("Error on obtaining the TSA Response. Error: " + ex.Message);
			}
		}

		/// <summary>
		/// Posts the DER request as an application/timestamp-query body and returns the whole
		/// response body; errors propagate unchanged.
		/// </summary>
		private byte[] GetTSAResponse(byte[] requestBytes) {
			try {
				// Get the TSA response over the HTTP v1.1 protocol
				HttpWebRequest httpRequest = (HttpWebRequest)HttpWebRequest.Create(textBoxTsaUrl.Text);
				httpRequest.ContentType = "application/timestamp-query";
				httpRequest.Method = "POST";
				httpRequest.UserAgent = "TSAEngine";
				// Basic authentication: "user:pass" is ASCII-encoded, Base64-encoded and prefixed
				// with "Basic ".
				if (checkBoxRequiresAuthentication.Checked) { // In case that authentication is required
					httpRequest.Headers.Add("Authorization",
						"Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(textBoxUsername.Text + ":" + textBoxPassword.Text)));
				}
				// ContentLength must be set before GetRequestStream opens the body.
				httpRequest.ContentLength = requestBytes.Length;

				Stream requestStream = httpRequest.GetRequestStream();
				requestStream.Write(requestBytes, 0, requestBytes.Length);
				requestStream.Close();

				WebResponse httpResponse = httpRequest.GetResponse();
				Stream responseStream = httpResponse.GetResponseStream();
				byte[] buffer = new byte[4096];
				byte[] responseBytes;
				using (MemoryStream outStream = new MemoryStream()) {
					int bytesRead;
					// Copies in 4096-byte chunks until Read returns 0; the last pass writes zero
					// bytes, which changes nothing.
					do {
						bytesRead = responseStream.Read(buffer, 0, buffer.Length);
						outStream.Write(buffer, 0, bytesRead);
					} while (bytesRead != 0);
					responseBytes = outStream.ToArray();
				}

				httpResponse.Close();
				return responseBytes;
			} catch {
				throw;
			}
		}
		
		/// <summary>
		/// Returns null on any download error, so callers must expect null instead of an exception.
		/// </summary>
		private byte[] DownloadBytesFromURL(Uri url) {
			try {
				WebClient xWebClient = new WebClient();

				return xWebClient.DownloadData(url);
			} catch {
				return null;
			}
		}
		
		/// <summary>
		/// Returns the first CRL distribution point that yields a valid absolute URI, or null when
		/// there is no such extension, no usable point, or any parse error.
		/// </summary>
		private string GetCertCRL(X509Certificate2 cert) {
			try {
				Asn1Object sequence = Asn1Object.FromByteArray(cert.RawData);

				X509CertificateStructure seq = X509CertificateStructure.GetInstance(sequence);
				TbsCertificateStructure tbsCert = seq.TbsCertificate;

				X509Extensions extensions = tbsCert.Extensions;

				if (extensions != null) {
					foreach (DerObjectIdentifier oid in extensions.ExtensionOids) {
						Org.BouncyCastle.Asn1.X509.X509Extension ext = extensions.GetExtension(oid);
						// Each extension value is an OCTET STRING that wraps the DER of the real
						// extension, so it is parsed a second time.
						Asn1Object str1 = Asn1Object.FromByteArray(ext.Value.GetOctets());

						if (oid.Equals(X509Extensions.CrlDistributionPoints)) {
							CrlDistPoint crlDistPoint = CrlDistPoint.GetInstance(str1);
							DistributionPoint[] dpoint = crlDistPoint.GetDistributionPoints();
							for (int i = 0; i != dpoint.Length; i++) {
								try {
									// Keeps the text from the last "http" onward, so a name
									// rendered with a prefix before the URL is reduced to the URL.
									// If "http" is absent, LastIndexOf gives -1, Substring throws,
									// and the loop moves on to the next point.
									string text = dpoint[i].DistributionPointName.Name.ToString().Substring(dpoint[i].DistributionPointName.Name.ToString().LastIndexOf("http"));

									Uri uri = new Uri(text.Normalize());

									return uri.AbsoluteUri;
								} catch {
								}
							}
						}
					}
				}

				return null;
			} catch {
				return null;
			}
		}
		
		/// <summary>
		/// Returns one of three results: null when the status could not be determined, the empty
		/// string when the serial number is not listed, or the local revocation date when it is
		/// listed.
		/// </summary>
		private string IsRevoked(X509Certificate2 certificate) {
			try {
				X509CertificateParser xCertificateParser = new X509CertificateParser();
				Org.BouncyCastle.X509.X509Certificate tsaCertificate = xCertificateParser.ReadCertificate(certificate.RawData);
				BigInteger serialNumber = tsaCertificate.SerialNumber;

				string certCRL = GetCertCRL(certificate);

				// A null URL makes the Uri constructor throw, and a failed download passes null to
				// the parser; both land in the catch and return null.
				byte[] certCRLBytes = DownloadBytesFromURL(new Uri(certCRL));

				Asn1Object sequenceCRL = Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(certCRLBytes);

				X509Crl crl = new X509Crl(Org.BouncyCastle.Asn1.X509.CertificateList.GetInstance(sequenceCRL));

				// The list must be the issuer's: its name is compared and its signature checked with the key of the
				// issuer that the chain finds (the certificate's own when it is self-signed); a failure throws.
				if (!crl.IssuerDN.Equivalent(tsaCertificate.IssuerDN))
					return null;
				// Revocation checking is off because the chain is only used to locate the issuer
				// certificate.
				X509Chain chain = new X509Chain();
				chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
				chain.Build(certificate);
				Org.BouncyCastle.X509.X509Certificate issuer = chain.ChainElements.Count > 1 ? xCertificateParser.ReadCertificate(chain.ChainElements[1].Certificate.RawData) : tsaCertificate;
				// Verify throws on a bad signature, which the catch turns into null ("could not be
				// checked").
				crl.Verify(issuer.GetPublicKey());

				// A CRL with no revoked entries returns null, which is treated as "not revoked".
				Org.BouncyCastle.Utilities.Collections.ISet entries = crl.GetRevokedCertificates();

				if (entries == null)
					return String.Empty;

				// Matches by serial number only; the issuer was already compared above.
				foreach (X509CrlEntry entry in entries) {
					if (serialNumber.Equals(entry.SerialNumber))
						return entry.RevocationDate.ToLocalTime().ToString();
				}

				return String.Empty;
			} catch {
				return null;
			}
		}

		/// <summary>
		/// With justVerify false, TSARequest is a message imprint and a live request is made; with
		/// true, it is the bytes of a saved response and no network is used, so TSAResponse stays
		/// null.
		/// </summary>
		private TSAInfo GetTSAInfo(byte[] TSARequest, bool justVerify) {
			// Captured before any work, so DownloadTime covers the network round trip plus
			// parsing.
			DateTime date = System.DateTime.Now;
			try {
				TSAInfo tsainfo = new TSAInfo();

				int responseStatus = 0;
				string responseString = String.Empty;
				byte[] tsaResponse = null;

				byte[] tokenBytes = null;

				if (justVerify == false)
					tokenBytes = GetTimestampToken(TSARequest, out responseStatus, out responseString, out tsaResponse);
				else {
					// In this option, the parameter TSARequest contains the data of the timestamp's response:
					TimeStampResponse response = new TimeStampResponse(TSARequest);

					responseStatus = response.Status;
					responseString = response.GetStatusString();
					// A response without a token throws here, and the outer catch wraps it.
					tokenBytes = response.TimeStampToken.GetEncoded();
				}

				if (tokenBytes != null) {
					// Re-parses the token so both modes read the same TimeStampInfo.
					TimeStampToken timestampToken = new TimeStampToken(new Org.BouncyCastle.Cms.CmsSignedData(tokenBytes));

					tsainfo.Status = responseStatus;
					tsainfo.StatusMessage = responseString;
					tsainfo.TSAResponse = tsaResponse;
					// GenTime is converted to the local zone for display and for the verdict text.
					tsainfo.TSADate = timestampToken.TimeStampInfo.GenTime.ToLocalTime();
					tsainfo.DownloadTime = (DateTime.Now - date).TotalMilliseconds;

					// Optional token fields are read one at a time, so a missing one becomes
					// "Unavailable" without losing the others.
					try {
						tsainfo.SerialNumber = timestampToken.TimeStampInfo.SerialNumber.ToString();
					} catch {
						tsainfo.SerialNumber = _UNAVAILABLE_;
					}
					try {
						tsainfo.TSAPolicy = timestampToken.TimeStampInfo.Policy.ToString();
					} catch {
						tsainfo.TSAPolicy = _UNAVAILABLE_;
					}
					try {
						tsainfo.Nonce = timestampToken.TimeStampInfo.Nonce.ToString();
					} catch {
						tsainfo.Nonce = _UNAVAILABLE_;
					}
					try {
						tsainfo.IsOrdered = timestampToken.TimeStampInfo.IsOrdered.ToString();
					} catch {
						tsainfo.IsOrdered = _UNAVAILABLE_;
					}
					try {
						// The token is also decoded with the .NET SignedCms to get the signer's
						// digest algorithm, the embedded certificate and the signature check.
						SignedCms timestampCMS = new SignedCms();
						timestampCMS.Decode(tokenBytes);

						// Combines the signer's digest algorithm and the imprint algorithm into
						// one display string; only the first signer is read.
						tsainfo.HashAlgorithm = timestampCMS.SignerInfos[0].DigestAlgorithm.FriendlyName + "\r\nHash Alg. (TSA Request): " +
							new Oid(timestampToken.TimeStampInfo.HashAlgorithm.ObjectID.Id).FriendlyName;

						// This imprint algorithm, not the combo box selection, is the one used
						// later to re-hash the original document.
						tsainfo.HashAlgorithmTSARequest = new Oid(timestampToken.TimeStampInfo.MessageImprintAlgOid);

						tsainfo.OriginalFileHash = timestampToken.TimeStampInfo.GetMessageImprintDigest();

						// Needs the certificate the request asked the server to embed; without it,
						// the outer try sets HashAlgorithm to "Unavailable" and later fields stay
						// unset.
						tsainfo.TSACertificate = timestampCMS.SignerInfos[0].Certificate;

						tsainfo.TSAName = tsainfo.TSACertificate.GetNameInfo(X509NameType.SimpleName, false);

						try {
							// false: the signing certificate's chain and validity are checked with the signature.
							timestampCMS.CheckSignature(false);

							tsainfo.Integrity = true;
						} catch (System.Exception ex) {
							tsainfo.Integrity = false;
							tsainfo.IntegrityMessage = ex.Message;
						}
					} catch {
						tsainfo.HashAlgorithm = _UNAVAILABLE_;
					}

					string seconds = String.Empty;
					string millis = String.Empty;
					string micro = String.Empty;
					string accuracy = String.Empty;

					// A token without an accuracy field throws on the property access, leaving all
					// three parts empty.
					try {
						seconds = timestampToken.TimeStampInfo.Accuracy.Seconds.ToString();
					} catch { }

					try {
						millis = timestampToken.TimeStampInfo.Accuracy.Millis.ToString();
					} catch { }

					try {
						micro = timestampToken.TimeStampInfo.Accuracy.Micros.ToString();
					} catch { }

					// Joins only the parts present; with seconds 1 and micros 500 the result is "1
					// seconds; 500 microseconds; ".
					if (seconds != string.Empty)
						accuracy += seconds + " seconds; ";
					if (millis != string.Empty)
						accuracy += millis + " milliseconds; ";
					if (micro != string.Empty)
						accuracy += micro + " microseconds; ";
					if (String.IsNullOrEmpty(accuracy))
						accuracy = _UNAVAILABLE_;

					tsainfo.Accuracy = accuracy;

					return tsainfo;
				} else
					return null;
			} catch (System.Exception ex) {
				throw new System.Exception("Error obtaing the TSA Information: " + ex.Message);
			}
		}
		
		/// <summary>
		/// Returns the digest to be stamped, not an encoded request; the file is read again on
		/// every call.
		/// </summary>
		private byte[] PrepareTSARequest() {
			if (radioButtonSendRandomTSR.Checked)
				return ComputeHash(_TEST_MESSAGE_);
			else
				return ComputeHash(System.IO.File.ReadAllBytes(textBoxLoadTSFile.Text));
		}
		
		/// <summary>
		/// Picks the algorithm by exact match on the combo box text among five names; any other
		/// text leaves it null and the call throws.
		/// </summary>
		private byte[] ComputeHash(byte[] msg) {
			try {
				System.Security.Cryptography.HashAlgorithm hashAlgorithm = null;

				if (comboBoxHashAlgorithm.Text == "MD5")
					hashAlgorithm = new System.Security.Cryptography.MD5CryptoServiceProvider();

				if (comboBoxHashAlgorithm.Text == "SHA1")
					hashAlgorithm = new System.Security.Cryptography.SHA1CryptoServiceProvider();

				if (comboBoxHashAlgorithm.Text == "SHA256")
					hashAlgorithm = new System.Security.Cryptography.SHA256Managed();

				if (comboBoxHashAlgorithm.Text == "SHA384")
					hashAlgorithm = new System.Security.Cryptography.SHA384Managed();

				if (comboBoxHashAlgorithm.Text == "SHA512")
					hashAlgorithm = new System.Security.Cryptography.SHA512Managed();

				return hashAlgorithm.ComputeHash(msg);

			} catch {
				throw;
			}
		}

		/// <summary>
		/// With true, the defaults of a new TSAClientSettings are shown; with false, the saved
		/// settings are. Any error leaves the controls as they were.
		/// </summary>
		private void LoadConfiguration(bool defaultConfig) {
			try {
				TSAClientSettings settings = new TSAClientSettings();

				if (defaultConfig == false)
					settings = Settings.LoadConfiguration();

				textBoxTsaUrl.Text = settings.TsaUrl;
				checkBoxRequiresAuthentication.Checked = settings.RequiresAuthentication;
				textBoxUsername.Text = settings.Username;
				textBoxPassword.Text = settings.Password;
				checkBoxRequiresPolicyOid.Checked = settings.RequiresPolicyOid;
				textBoxPolicyOid.Text = settings.PolicyOid;
				checkBoxIncludeNonce.Checked = settings.IncludeNonce;
				// The hash algorithm is stored as a list index, so the combo box items must stay
				// in the same order as when it was saved.
				comboBoxHashAlgorithm.SelectedIndex = settings.HashAlgorithm;
			} catch {
			}
		}
		
		#region Events of the Form

		/// <summary>
		/// Enables each input only while the option that uses it is active; the file picker is
		/// enabled when not sending the test message.
		/// </summary>
		private void InterfaceCoherence() {
			try {
				textBoxLoadTSFile.Enabled = !radioButtonSendRandomTSR.Checked;
				buttonSelectTimeStampFile.Enabled = !radioButtonSendRandomTSR.Checked;

				textBoxSaveTSRespFile.Enabled = checkBoxSaveTSRespFile.Checked;
				buttonSaveTSRespFile.Enabled = checkBoxSaveTSRespFile.Checked;

				labelUsername.Enabled = checkBoxRequiresAuthentication.Checked;
				textBoxUsername.Enabled = checkBoxRequiresAuthentication.Checked;

				labelPassword.Enabled = checkBoxRequiresAuthentication.Checked;
				textBoxPassword.Enabled = checkBoxRequiresAuthentication.Checked;

				textBoxPolicyOid.Enabled = checkBoxRequiresPolicyOid.Checked;

				numericUpDownRequests.Enabled = checkBoxSendMultipleRequests.Checked;
			} catch {
				throw;
			}
		}

		/// <summary>
		/// Checks the inputs in order and stops at the first problem, prefixing its message with
		/// "Validate configuration:".
		/// </summary>
		private void ValidateConfiguration() {
			try {
				if ((radioButtonTimeStampFile.Checked) && (System.IO.File.Exists(textBoxLoadTSFile.Text) == false))
					throw new System.Exception("The file selected to be time stamped not exists.");

				if (checkBoxSaveTSRespFile.Checked) {
					// Validate file paths:
					try {
						string path = System.IO.Path.GetFullPath(textBoxSaveTSRespFile.Text);
					} catch (System.Exception ex) {
						throw new System.Exception("The destination path for the TSA Response is invalid: " + ex.Message);
					}
					// Paths are compared upper-cased, so source and destination names that differ
					// only by case still count as the same file.
					if ((radioButtonTimeStampFile.Checked) && (System.IO.Path.GetFullPath(textBoxLoadTSFile.Text).ToUpper() == System.IO.Path.GetFullPath(textBoxSaveTSRespFile.Text).ToUpper()))
						throw new System.Exception("The destination file cannot be the same as the source file.");
				}

				try {
					Uri uri = new Uri(textBoxTsaUrl.Text);
				} catch (System.Exception ex) {
					throw new System.Exception("Time Stamp Server URL ins invalid: " + ex.Message);
				}

				if (checkBoxRequiresAuthentication.Checked) {
					// Whitespace-only values count as empty.
					if (String.IsNullOrEmpty(textBoxUsername.Text.Trim()) || String.IsNullOrEmpty(textBoxPassword.Text.Trim()))
						throw new System.Exception("Invalid credentials to log in to the Time Stamp Server");
				}
				if (checkBoxRequiresPolicyOid.Checked) {
					try {        // validate Oid
						DerObjectIdentifier oid = new DerObjectIdentifier(textBoxPolicyOid.Text);
					} catch (System.Exception ex) {
						throw new System.Exception("Request Policy OID is invalid: " + ex.Message);
					}
				}
			} catch (System.Exception ex) {
				throw new System.Exception("Validate configuration:" + ex.Message);
			}
		}

		/// <summary>
		/// Reapplies the enable/disable rules and reports any failure in a message box.
		/// </summary>
		private void manageInterfaceEvent(object sender, EventArgs e) {
			try {
				InterfaceCoherence();
			} catch (System.Exception ex) {
				System.Windows.Forms.MessageBox.Show("Error: " + ex.Message, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
		}

		private void buttonSelectTimeStampFile_Click(object sender, EventArgs e) {
			try {
				OpenFileDialog xLoadFileDialog = new OpenFileDialog();
				xLoadFileDialog.Multiselect = false;
				xLoadFileDialog.Filter = "All files|*.*";
				xLoadFileDialog.Title = "Load a file for Time Stamp operation";

				if (xLoadFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
					return;

				textBoxLoadTSFile.Text = xLoadFileDialog.FileName;
			} catch (System.Exception ex) {
				System.Windows.Forms.MessageBox.Show("Error on opening file for Time Stamp operation: " + ex.Message, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
		}
		
		/// <summary>
		/// Only stores the chosen path; the file is written by GetTimestampToken when the response
		/// arrives.
		/// </summary>
		private void buttonSaveTSRespFile_Click(object sender, EventArgs e) {
			try {
				SaveFileDialog xSaveTSRespFileDialog = new SaveFileDialog();
				xSaveTSRespFileDialog.Filter = "Time Stamp Response (*.tsr,*.txt)|*.tsr;*.txt|All files|*.*";
				xSaveTSRespFileDialog.AddExtension = true;
				xSaveTSRespFileDialog.Title = "Save the Time Stamp Request";

				if (xSaveTSRespFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
					return;

				textBoxSaveTSRespFile.Text = xSaveTSRespFileDialog.FileName;
			} catch (System.Exception ex) {
				System.Windows.Forms.MessageBox.Show("Error on saving the Time Stamp Response file: " + ex.Message, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
		}
		
		/// <summary>
		/// Writes the connection options back through Settings; errors are swallowed so quitting is
		/// never blocked.
		/// </summary>
		private void SaveConfiguration() {
			try {
				TSAClientSettings settings = new TSAClientSettings();
				settings.TsaUrl = textBoxTsaUrl.Text;
				settings.RequiresAuthentication = checkBoxRequiresAuthentication.Checked;
				settings.Username = textBoxUsername.Text;
				settings.Password = textBoxPassword.Text;
				settings.RequiresPolicyOid = checkBoxRequiresPolicyOid.Checked;
				settings.PolicyOid = textBoxPolicyOid.Text;
				settings.IncludeNonce = checkBoxIncludeNonce.Checked;
				settings.HashAlgorithm = comboBoxHashAlgorithm.SelectedIndex;

				Settings.SaveConfiguration(settings);
			} catch {
			}
		}

		/// <summary>
		/// Settings are saved before exit so the next start restores them.
		/// </summary>
		private void buttonQuit_Click(object sender, EventArgs e) {
			try {
				SaveConfiguration();
				System.Windows.Forms.Application.Exit();
			} catch {
			}
		}

		private void buttonRunTheTest_Click(object sender, EventArgs e) {
			try {
				// Runs on the UI thread; the wait cursor is restored in the finally block whatever
				// happens.
				this.Cursor = System.Windows.Forms.Cursors.WaitCursor;

				labelInfo.Text = "Please wait...";
				// Lets the label repaint before the blocking network work starts.
				Application.DoEvents();

				ValidateConfiguration();

				int requests = 1;
				if (checkBoxSendMultipleRequests.Checked)
					requests = (int)numericUpDownRequests.Value;

				System.DateTime startDate = System.DateTime.Now;

				// Each pass builds a fresh request, so every request gets its own nonce; the label
				// shows only the last reply.
				for (int i = 1; i <= requests; i++)
				{
					TSAInfo responseInfo = GetTSAInfo(PrepareTSARequest(), false);

					string statusMessage = responseInfo.StatusMessage;
					// Adds the response-text line only when the server sent one.
					if (String.IsNullOrEmpty(statusMessage) == false)
						statusMessage = "\r\nResponse Text: " + responseInfo.StatusMessage;

					labelInfo.Text = "Request Number: " + i.ToString() + "\r\nResponse Code : " + responseInfo.Status + statusMessage +
						"\r\nTSA Server Name: " + responseInfo.TSAName +
						"\r\nServer Policy: " + responseInfo.TSAPolicy +
						"\r\nTSA Time: " + responseInfo.TSADate +
						"\r\nHash Alg. (TSA Response): " + responseInfo.HashAlgorithm +
						"\r\nSerial Number: " + responseInfo.SerialNumber +
						"\r\nDownload Time: " + decimal.Round((decimal)responseInfo.DownloadTime, 0) + "ms." +
						"\r\nAccuracy: " + responseInfo.Accuracy +
						"\r\nIs Ordered: " + responseInfo.IsOrdered + 
						"\r\nNonce: " + responseInfo.Nonce +
						"";

					Application.DoEvents();
				}

				System.DateTime endDate = System.DateTime.Now;

				TimeSpan totalProcessSpan = endDate - startDate;

				// With 10 requests over 5000 ms: 5000 / 10 = 500 ms per stamp, and 60000 * 10 /
				// 5000 = 120 stamps per minute.
				decimal dAverage = (decimal)totalProcessSpan.TotalMilliseconds / requests;
				decimal dNumStamps = 60 * 1000 * requests / (decimal)totalProcessSpan.TotalMilliseconds;

				labelInfo.Text += "\r\n\r\nTotal Time: " + totalProcessSpan.Minutes + "min. " + totalProcessSpan.Seconds + "sec. " + totalProcessSpan.Milliseconds + "ms." +
					"\r\nAverage: " + decimal.Round(dAverage, 0, MidpointRounding.AwayFromZero) + " ms. per stamp" +
					"\r\nTime average: " + decimal.Round(dNumStamps, 0, MidpointRounding.AwayFromZero) + " stamps per minute";
			} catch (System.Exception ex) {
				System.Windows.Forms.MessageBox.Show("An error has occured: " + ex.Message, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
				labelInfo.Text = "An error has occured: " + ex.Message;
			} finally {
				this.Cursor = System.Windows.Forms.Cursors.Arrow;
			}
		}

		private void buttonRestoreDefaults_Click(object sender, EventArgs e) {
			LoadConfiguration(true);
		}
		
		/// <summary>
		/// Clears the previous verdict so it is not shown next to a newly selected file.
		/// </summary>
		private void buttonOriginalDocument_Click(object sender, EventArgs e) {
			labelResultTSA.Text = "";
			labelTSAInfoTSA.Text = "";

			OpenFileDialog xOpenFileDialog = new OpenFileDialog();
			xOpenFileDialog.Multiselect = false;
			xOpenFileDialog.Filter = "Original Document *.*|*.*";
			xOpenFileDialog.Title = "Select the original document";

			if (xOpenFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				return;

			textBoxOriginalDocument.Text = xOpenFileDialog.FileName;
		}

		private void buttonSelectTheTimeStampResponse_Click(object sender, EventArgs e) {
			labelResultTSA.Text = "";
			labelTSAInfoTSA.Text = "";

			OpenFileDialog xOpenFileDialog = new OpenFileDialog();
			xOpenFileDialog.Multiselect = false;
			xOpenFileDialog.Filter = "TSA Response File *.tsr|*.tsr";
			xOpenFileDialog.Title = "Select the TSA Response File";

			if (xOpenFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				return;

			textBoxTimeStampResponse.Text = xOpenFileDialog.FileName;
		}

		/// <summary>
		/// Checks the original document first, then the response file; each check needs a non-empty
		/// path, a path GetFullPath accepts and an existing file.
		/// </summary>
		private void verifyFileConfiguration() {
			try {
				if (String.IsNullOrEmpty(textBoxOriginalDocument.Text))
					throw new System.Exception("Select the original document.");

				// Validate file path:
				try {
					string path = System.IO.Path.GetFullPath(textBoxOriginalDocument.Text);
				}
				catch (System.Exception ex) {
					throw new System.Exception("Invalid path for the original document: " + ex.Message);
				}

				if (System.IO.File.Exists(textBoxOriginalDocument.Text) == false)
					throw new System.Exception("Original document file not exists.");

				if (String.IsNullOrEmpty(textBoxTimeStampResponse.Text))
					throw new System.Exception("Select the TSA Response file.");

				// Validate file path:
				try {
					string path = System.IO.Path.GetFullPath(textBoxTimeStampResponse.Text);
				}
				catch (System.Exception ex) {
					throw new System.Exception("Invalid path for TSA Response File: " + ex.Message);
				}

				if (System.IO.File.Exists(textBoxTimeStampResponse.Text) == false)
					throw new System.Exception("TSA Response file not exists.");
			} catch (System.Exception ex) {
				// Rethrows with the same message, so the caller's message box shows the check's
				// text unchanged.
				throw new System.Exception(ex.Message);
			}
		}

		/// <summary>
		/// Same fields as the run-test label except the request number and download time, with the
		/// response text always present.
		/// </summary>
		private string DisplayTSAInfo(TSAInfo info) {
			try {
				return "\r\nResponse Code : " + info.Status + "\r\nResponse Text: " + info.StatusMessage +
				"\r\nTSA Server Name: " + info.TSAName +
				"\r\nServer Policy: " + info.TSAPolicy +
				"\r\nTSA Time: " + info.TSADate +
				"\r\nHash Alg. (TSA Response): " + info.HashAlgorithm +
				"\r\nSerial Number: " + info.SerialNumber +
				"\r\nAccuracy: " + info.Accuracy +
				"\r\nIs Ordered: " + info.IsOrdered +
				"\r\nNonce: " + info.Nonce +
				"";
			} catch {
				return "Error.";
			}
		}

		/// <summary>
		/// Matches the OID's upper-cased friendly name against five names; an OID with any other
		/// name leaves the algorithm null and the call throws.
		/// </summary>
		private byte[] ComputeHash(byte[] msg, System.Security.Cryptography.Oid algorithm) {
			try {
				System.Security.Cryptography.HashAlgorithm hashAlgorithm = null;

				if (algorithm.FriendlyName.ToUpper() == "MD5")
					hashAlgorithm = new System.Security.Cryptography.MD5CryptoServiceProvider();

				if (algorithm.FriendlyName.ToUpper() == "SHA1")
					hashAlgorithm = new System.Security.Cryptography.SHA1CryptoServiceProvider();

				if (algorithm.FriendlyName.ToUpper() == "SHA256")
					hashAlgorithm = new System.Security.Cryptography.SHA256Managed();

				if (algorithm.FriendlyName.ToUpper() == "SHA384")
					hashAlgorithm = new System.Security.Cryptography.SHA384Managed();

				if (algorithm.FriendlyName.ToUpper() == "SHA512")
					hashAlgorithm = new System.Security.Cryptography.SHA512Managed();

				return hashAlgorithm.ComputeHash(msg);

			} catch {
				throw;
			}
		}

		/// <summary>
		/// Byte-by-byte equality; a 32-byte and a 20-byte digest fail on the length check at once.
		/// A null argument throws.
		/// </summary>
		private bool CompareHashes(byte[] a1, byte[] a2) {
			if (a1.Length != a2.Length) return false;

			for (int i = 0; i < a1.Length; i++)
				if (a1[i] != a2[i]) return false;

			return true;
		}

		/// <summary>
		/// BitConverter gives hyphen-separated hex, e.g. {0x0A, 0xFF} becomes "0A-FF"; a null array
		/// yields "Unavailable".
		/// </summary>
		private string Byte2String(byte[] src) {
			try {
				return BitConverter.ToString(src);
			} catch {
				return _UNAVAILABLE_;
			}
		}

		/// <summary>
		/// Verification runs in order: file checks, response parsing, signature integrity, hash
		/// comparison, then the revocation lookup only when the hashes match.
		/// </summary>
		private void buttonCheckTSAResponse_Click(object sender, EventArgs e) {
			try {
				verifyFileConfiguration();

				TSAInfo tsrInfo = GetTSAInfo(System.IO.File.ReadAllBytes(textBoxTimeStampResponse.Text), true);
				labelTSAInfoTSA.Text = DisplayTSAInfo(tsrInfo);

				// A failed signature check ends here, before any hashing or CRL download.
				if (tsrInfo.Integrity == false) {
					labelResultTSA.ForeColor = System.Drawing.Color.Red;
					labelResultTSA.Text = "The timestamp is altered and it is not valid. The error message returned is: " + tsrInfo.IntegrityMessage;
					return;
				}

				byte[] computedHashOrigingalFile = ComputeHash(System.IO.File.ReadAllBytes(textBoxOriginalDocument.Text), tsrInfo.HashAlgorithmTSARequest);

				// Compares the imprint stored in the token with a fresh digest of the document
				// made with the token's own algorithm.
				bool identicalHash = CompareHashes(tsrInfo.OriginalFileHash, computedHashOrigingalFile);

				string validTSAR = "";
				if (identicalHash) {
					labelResultTSA.ForeColor = System.Drawing.Color.Green;

					string strRevocationDate = IsRevoked(tsrInfo.TSACertificate);
					// A null result from IsRevoked means the status is unknown, which is reported
					// separately from a confirmed revocation.
					if (strRevocationDate == null) {
						labelResultTSA.ForeColor = System.Drawing.Color.Red;
						validTSAR = "The timestamp associated with the source file could not be fully validated.\r\n\r\nTimestamp date (MM/dd/yyyy): " +
							tsrInfo.TSADate.ToString("MM/dd/yyyy HH:mm:ss (.ff") + " milliseconds)";

						validTSAR += "\r\nThe revocation status of the TSA certificate could not be checked";
					} else if (String.IsNullOrEmpty(strRevocationDate) == false) {
						labelResultTSA.ForeColor = System.Drawing.Color.Red;
						validTSAR = "The timestamp associated with the source file is NOT valid.\r\n\r\nTimestamp date (MM/dd/yyyy): " +
							tsrInfo.TSADate.ToString("MM/dd/yyyy HH:mm:ss (.ff") + " milliseconds)";

						validTSAR += "\r\nThe TSA certificate was revoked on: " + strRevocationDate;
					} else {
						labelResultTSA.ForeColor = System.Drawing.Color.Green;
						validTSAR = "The timestamp associated with the source file is valid.\r\n\r\nTimestamp date (MM/dd/yyyy): " +
							tsrInfo.TSADate.ToString("MM/dd/yyyy HH:mm:ss (.ff") + " milliseconds)";

						validTSAR += "\r\nThe TSA certificate is not revoked";
					}
				}
				else {
					labelResultTSA.ForeColor = System.Drawing.Color.Red;
					validTSAR = "The timestamp associated with the source file is NOT valid. The original document hash is different from the TSA Response.";
				}

				// Both digests and the algorithm name are shown whatever the verdict, so a
				// mismatch can be inspected.
				labelResultTSA.Text = "Original document hash: " + Byte2String(computedHashOrigingalFile) + Environment.NewLine +
					"TSA Response hash: " + Byte2String(tsrInfo.OriginalFileHash) + Environment.NewLine + Environment.NewLine +
					"Hash algorithm: " + tsrInfo.HashAlgorithmTSARequest.FriendlyName + Environment.NewLine +
					"Validation result: " + validTSAR;
			} catch (System.Exception ex) {
				System.Windows.Forms.MessageBox.Show("An error has occurred: " + ex.Message, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
		}
		#endregion

	}
}
