/*
 * Binds a product GUID to a native license library, choosing the 32- or 64-bit DLL entry points on
 * each call. Activate checks a key natively, then serializes a LicenseData to XML, Base64-encodes
 * it, complements each byte and passes the result to the native save. CurrentLicense loads lazily
 * through the reverse path. A loaded record is kept only if its key still verifies. The
 * currentLicense field caches the result and is set by both SaveLicense and CurrentLicense.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.IO;

namespace Bellarix.Licensing
{
	public class LicenseHandler
	{
		#region Members
		private Guid productID;
		LicenseData currentLicense;
		#endregion
		#region Externals
		[DllImport("PGLicMan.dll", EntryPoint="?VerifySoftwareKey@@YAHU_GUID@@PAD@Z", CharSet = CharSet.Ansi)]
		static extern bool TestSoftwareKey (Guid productID, string passedKey);

		[DllImport("PGLicMan.dll", EntryPoint="?LoadLicense@@YAHU_GUID@@PAEK@Z", CharSet = CharSet.Ansi)]
		static extern int LoadLicenseStream(Guid productID, byte[] buffer, [MarshalAs(UnmanagedType.U4)] int bufferSize);

		[DllImport("PGLicMan.dll", EntryPoint="?SaveLicense@@YAHU_GUID@@PAEK@Z", CharSet = CharSet.Ansi)]
		static extern void SaveLicenseStream(Guid productID, byte[] buffer, [MarshalAs(UnmanagedType.U4)] int bytesCount);

		[DllImport("PGLicMan64.dll", EntryPoint="?VerifySoftwareKey@@YAHU_GUID@@PEAD@Z", CharSet = CharSet.Ansi)]
		static extern bool TestSoftwareKey64 (Guid productID, string passedKey);

		[DllImport("PGLicMan64.dll", EntryPoint = "?LoadLicense@@YAHU_GUID@@PEAEK@Z", CharSet = CharSet.Ansi)]
		static extern int LoadLicenseStream64(Guid productID, byte[] buffer, [MarshalAs(UnmanagedType.U4)] int bufferSize);

		[DllImport("PGLicMan64.dll", EntryPoint = "?SaveLicense@@YAHU_GUID@@PEAEK@Z", CharSet = CharSet.Ansi)]
		static extern void SaveLicenseStream64(Guid productID, byte[] buffer, [MarshalAs(UnmanagedType.U4)] int bytesCount);
		#endregion

		#region Constructors
		public LicenseHandler(Guid productID)
		{
			this.productID = productID;
		}
		#endregion

		#region Properties
		public Guid ProductID
		{
			get { return productID; }
		}
		#endregion

		#region Methods
		public bool VerifySoftwareKey(string passedKey)
		{
			if (Is64BitOs)
			{
				return TestSoftwareKey64(productID, passedKey);
			}
			return TestSoftwareKey(ProductID, passedKey);
		}

		/// <summary>
		/// A non-empty ProgramFiles(x86) environment variable is taken to mean a 64-bit OS, which
		/// selects the PGLicMan64.dll imports.
		/// </summary>
		bool Is64BitOs
		{
			get
			{
				string val = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
				return !string.IsNullOrEmpty(val);
			}
		}

		public bool Activate(string registeredTo, string softwareKey)
		{
			// An invalid key returns false before anything is written.
			if (!VerifySoftwareKey (softwareKey))
			{
				return false;
			}

			LicenseData license = new LicenseData ();
			license.RegisteredTo = registeredTo;
			license.SoftwareKey = softwareKey;

			SaveLicense(license);
			return true;
		}

		private void SaveLicense(LicenseData licenseToSave)
		{
			XmlSerializer x = new XmlSerializer(typeof(LicenseData));

			MemoryStream memLicense = new MemoryStream();
			StreamWriter strmLicense = new StreamWriter(memLicense);
			x.Serialize(strmLicense, licenseToSave);
			strmLicense.Flush();
			memLicense.Flush();

			memLicense.Position = 0;
			string l = Convert.ToBase64String(memLicense.ToArray());

			// Base64 output is ASCII, so each character fits one byte and the buffer length equals
			// the string length.
			byte[] outputBuffer = new byte[l.Length];
			for (int i = 0; i < outputBuffer.Length; i++)
			{
				// Each character is bitwise complemented. For example, 'A' (0x41) becomes 0xBE.
				// LoadLicense undoes this.
				outputBuffer[i] = (byte)((byte)~l[i]);
			}

			if (Is64BitOs)
			{
				SaveLicenseStream64(ProductID, outputBuffer, outputBuffer.Length);
			}
			else
			{
				SaveLicenseStream(ProductID, outputBuffer, outputBuffer.Length);
			}
			// Caching the saved record lets CurrentLicense return it without reading it back.
			currentLicense = licenseToSave;
		}

		public LicenseData CurrentLicense
		{
			get
			{
				// A null cache means either never loaded or nothing valid found. In the second
				// case every access retries the load.
				if (currentLicense == null)
				{
					currentLicense = LoadLicense();
				}
				return currentLicense;
			}
		}

		private LicenseData LoadLicense()
		{
			LicenseData currentLicense = null;
			byte[] pBuffer = new byte[4096] ;
			int lStreamBin;

			if (Is64BitOs)
			{
				// The native call returns the size it needs. While that exceeds the buffer, the
				// buffer doubles and the call repeats. For example, a 5000-byte license grows the
				// buffer from 4096 to 8192.
				while ((lStreamBin = LoadLicenseStream64(ProductID, pBuffer, pBuffer.Length)) > pBuffer.Length)
				{
					pBuffer = new byte[pBuffer.Length * 2];
				}
			}
			else
			{
				while ((lStreamBin = LoadLicenseStream (ProductID, pBuffer, pBuffer.Length)) > pBuffer.Length)
					pBuffer = new byte[pBuffer.Length * 2] ;
			}

			// A result of zero or less means no stored license, so null is returned.
			if (lStreamBin > 0)
			{
				//We found a License we should decypher
				byte[] inputBuffer = new byte[lStreamBin];
				int i;
				for (i = 0; i < lStreamBin; i++)
				{
					inputBuffer[i] = (byte)((byte)~pBuffer[i]);
				}

				
				StreamReader sr = new StreamReader(new MemoryStream (inputBuffer));
				string license = sr.ReadToEnd();
				// The decoded bytes are the XML written by SaveLicense.
				inputBuffer = Convert.FromBase64String(license);
				sr = new StreamReader(new MemoryStream (inputBuffer));
				
				XmlSerializer x = new XmlSerializer( typeof (LicenseData));
				currentLicense = x.Deserialize(sr) as LicenseData;

				// A record with an empty key, or one the native check rejects, is discarded, so
				// callers get null.
				if (currentLicense != null &&
					(string.IsNullOrEmpty(currentLicense.SoftwareKey) || !VerifySoftwareKey(currentLicense.SoftwareKey)))
				{
					currentLicense = null;
				}
			}
			return currentLicense;
		}
		#endregion
	}
}
