/*
 * Holds a license's registered name and software key, and derives a product number from the key:
 * for each of four six-character groups, the first four characters are packed into one 32-bit
 * value, shown in hex and joined by dashes.
 */
using System;

namespace Bellarix.Licensing
{
	public class LicenseData
	{
		internal protected LicenseData()
		{
		}

		#region Properties
		public string RegisteredTo { get; set; }
		public string SoftwareKey { get; set; }

		public string ProcuctNumber
		{
			get
			{
				string result = string.Empty;
				// The key needs at least 22 characters, since the last group reads index 21.
				// Example: a group starting "ABCD" (0x41 to 0x44) yields "41424344".
				for (int i = 0; i < 4; i++)
				{
					UInt32 val1 = (UInt32)SoftwareKey[i * 6 + 0];
					UInt32 val2 = (UInt32)SoftwareKey[i * 6 + 1];
					UInt32 val3 = (UInt32)SoftwareKey[i * 6 + 2];
					UInt32 val4 = (UInt32)SoftwareKey[i * 6 + 3];
					val1 <<= 24;
					val2 <<= 16;
					val3 <<= 8;

					UInt32 val = val1 | val2 | val3 | val4;
					result += string.IsNullOrEmpty(result) ? string.Empty : "-";
					result += val.ToString("x");
				}
				return result;
			}
		}
		#endregion
	}
}
