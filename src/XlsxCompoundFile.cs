/*
 * Decrypts a password-protected workbook held in a compound file and writes the plain package to
 * disk. DecryptToPackage resets state, stores the output path, then reads the EncryptionInfo and
 * EncryptedPackage streams. The header of EncryptionInfo fills the version fields that Version
 * reads later. Decrypt parses the XML descriptor, derives keys from the password with repeated
 * SHA-1 hashing, and checks a verifier. It then decrypts the package in 4096-byte segments with
 * AES-CBC and writes the result to outFileName.
 */
using System;
using System.Data;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Xml;

namespace XlsxCrt
{
	public partial class XlsxCrypt
	{
		/// <summary>
		/// Raw bytes of the EncryptedPackage stream, replaced on each successful read in
		/// DecryptToArray.
		/// </summary>
		private byte[] encryptedPackage;
		/// <summary>
		/// Raw bytes of the EncryptionInfo stream: an 8-byte binary header followed by the XML
		/// descriptor.
		/// </summary>
		private byte[] encryptionInfo;
		/// <summary>
		/// Output path stored by DecryptToPackage before decryption starts, because Decrypt writes
		/// the file itself.
		/// </summary>
		private string outFileName;

		/// <summary>
		/// Version fields and flags from the EncryptionInfo header, filled by DecryptInternal and
		/// read by Version.
		/// </summary>
		private ushort versionMajor;
		private ushort versionMinor;
		private uint encryptionFlags; //See http://msdn.microsoft.com/en-us/library/dd945176(v=office.12).aspx

		public XlsxCrypt()
		{
		}

		/// <summary>
		/// The one-byte marshalling makes the bool a single byte for unmanaged callers. Only the
		/// stream reading is guarded by a try, so errors raised while parsing or decrypting reach
		/// this caller as exceptions.
		/// </summary>
		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public bool DecryptToPackage(string inFileName, string outFileName, string password)
		{
			bool isSucceeded = false;
			byte[] decryptedByteArray = null;

			Initialize();
			this.outFileName = outFileName;

			decryptedByteArray = DecryptToArray(inFileName, password);
			// A non-null array means the package was decrypted and already written to outFileName
			// inside Decrypt.
			if( decryptedByteArray != null )
			{
				isSucceeded = true;
			}
			else
			{
				isSucceeded = false;
			}

			return isSucceeded;
		}

		public int Version
		{
			get
			{
				int version = 0;

				// All three must match to report 2010. Any other header reports 2007, as does the
				// zeroed state left by Initialize when the streams could not be read.
				if( versionMajor == 4 && versionMinor == 4 && encryptionFlags == 0x00000040 )
				{
					version = 2010;
				}
				else
				{
					version = 2007;
				}

				return version;
			}
		}

		/// <summary>
		/// Clears the result of a previous call so Version does not report stale header values.
		/// </summary>
		private void Initialize()
		{
			versionMinor = 0;
			versionMajor = 0;
			encryptionFlags = 0;
			outFileName = "";
		}

		private byte[] DecryptToArray(string inFileName, string password)
		{
			try
			{
				// A missing file, an invalid compound file or a missing stream throws here and
				// becomes a null result.
				using (OpenMcdf.RootStorage root = OpenMcdf.RootStorage.OpenRead(inFileName))
				{
					encryptionInfo = ReadStream(root, "EncryptionInfo");
					encryptedPackage = ReadStream(root, "EncryptedPackage");
				}
			}
			catch (Exception)
			{
				return null;
			}
			return DecryptInternal(password, encryptionInfo, encryptedPackage);
		}

		private static byte[] ReadStream(OpenMcdf.RootStorage root, string name)
		{
			// OpenStream throws when the named stream is absent, and DecryptToArray turns that
			// into null.
			using (OpenMcdf.CfbStream stream = root.OpenStream(name))
			using (MemoryStream ms = new MemoryStream())
			{
				stream.CopyTo(ms);
				return ms.ToArray();
			}
		}

		private byte[] DecryptInternal(string password, byte[] encryptionInfo, byte[] encryptedPackage)
		{
			MemoryStream ms = null;
			BinaryReader br = null;

			ms = new MemoryStream(encryptionInfo);
			br = new BinaryReader(ms);

			// BinaryReader reads little-endian, so the header is two 16-bit version numbers and
			// then a 32-bit flags word.
			versionMajor = br.ReadUInt16();
			versionMinor = br.ReadUInt16();
			encryptionFlags = br.ReadUInt32();

			// Only a header with flags equal to 0x40 goes on to XML parsing; any other value
			// returns null.
			if( encryptionFlags != 0x00000040 )
			{
				return null;
			}

			return Decrypt(password, encryptionInfo, encryptedPackage);
		}

		private byte[] Decrypt(string password, byte[] encryptionInfo, byte[] encryptedPackage)
		{
			string encryptionInfoString = null;
			XmlDocument xmlDocument = null;
			XmlElement keyData = null;
			XmlElement keyEncryptor = null;
			XmlElement dataIntegrity = null;

			byte[] encryptHmacKey = null;
			byte[] encryptHmacValue = null;
			byte[] saltValueKD = null;
			byte[] saltValueKE = null;
			byte[] encryptedVerifierHashInput = null;
			byte[] encryptedVerifierHashValue = null;
			byte[] encryptedKeyValue = null;

			string cipherAlgorithmKD = null;
			string cipherChainingKD = null;
			string hashAlgorithmKD = null;

			string cipherAlgorithmKE = null;
			string cipherChainingKE = null;
			string hashAlgorithmKE = null;

			uint saltSizeKE;
			uint saltSizeKD;
			uint blockSizeKE;
			uint blockSizeKD;
			uint keyBitsKE;
			uint keyBitsKD;
			uint hashSizeKD;
			uint hashSizeKE;
			uint spinCount;

			int decryptedPackageSize;
			int encryptedPackageSegmentSize;
			int decryptedPackageSegmentSize;
			int numSegment;
			byte[] blockKey = { 0x14, 0x6e, 0x0b, 0xe7, 0xab, 0xac, 0xd0, 0xd6 };

			// The XML descriptor starts right after the 8 header bytes that DecryptInternal has
			// read.
			encryptionInfoString = System.Text.Encoding.UTF8.GetString(encryptionInfo, 8, encryptionInfo.Length - 8);

			xmlDocument = new System.Xml.XmlDocument();
			// With no resolver, DTDs or external resources referenced by the descriptor are not
			// fetched.
			xmlDocument.XmlResolver = null;
			xmlDocument.LoadXml(encryptionInfoString);

			// A missing element or attribute gives null here, and the NullReferenceException that
			// follows is not caught in this class.
			keyData = xmlDocument.DocumentElement["keyData"];
			saltSizeKD = uint.Parse(keyData.Attributes["saltSize"].Value);
			blockSizeKD = uint.Parse(keyData.Attributes["blockSize"].Value);
			keyBitsKD = uint.Parse(keyData.Attributes["keyBits"].Value);
			hashSizeKD = uint.Parse(keyData.Attributes["hashSize"].Value);
			cipherAlgorithmKD = keyData.Attributes["cipherAlgorithm"].Value;
			cipherChainingKD = keyData.Attributes["cipherChaining"].Value;
			hashAlgorithmKD = keyData.Attributes["hashAlgorithm"].Value;
			saltValueKD = Convert.FromBase64String(keyData.Attributes["saltValue"].Value);

			dataIntegrity = xmlDocument.DocumentElement["dataIntegrity"];
			encryptHmacKey = Convert.FromBase64String(dataIntegrity.Attributes["encryptedHmacKey"].Value);
			encryptHmacValue = Convert.FromBase64String(dataIntegrity.Attributes["encryptedHmacValue"].Value);

			// The indexers take the first child with each name, so only the first key encryptor is
			// used.
			keyEncryptor = xmlDocument.DocumentElement["keyEncryptors"]["keyEncryptor"]["p:encryptedKey"];
			spinCount = uint.Parse(keyEncryptor.Attributes["spinCount"].Value);
			// The cap bounds the hash loop in EncryptionKeyGeneration, which runs once per unit of
			// spinCount and is repeated for three keys.
			if( spinCount > 10000000 )
			{
				return null;
			}
			saltSizeKE = uint.Parse(keyEncryptor.Attributes["saltSize"].Value);
			blockSizeKE = uint.Parse(keyEncryptor.Attributes["blockSize"].Value);
			keyBitsKE = uint.Parse(keyEncryptor.Attributes["keyBits"].Value);
			hashSizeKE = uint.Parse(keyEncryptor.Attributes["hashSize"].Value);
			cipherAlgorithmKE = keyEncryptor.Attributes["cipherAlgorithm"].Value;
			cipherChainingKE = keyEncryptor.Attributes["cipherChaining"].Value;
			hashAlgorithmKE = keyEncryptor.Attributes["hashAlgorithm"].Value;
			saltValueKE = Convert.FromBase64String(keyEncryptor.Attributes["saltValue"].Value);
			encryptedVerifierHashInput = Convert.FromBase64String(keyEncryptor.Attributes["encryptedVerifierHashInput"].Value);
			encryptedVerifierHashValue = Convert.FromBase64String(keyEncryptor.Attributes["encryptedVerifierHashValue"].Value);
			encryptedKeyValue = Convert.FromBase64String(keyEncryptor.Attributes["encryptedKeyValue"].Value);

			byte[] blockKeyForVerifierHashInput = new byte[]{ 0xfe, 0xa7, 0xd2, 0x76, 0x3b, 0x4b, 0x9e, 0x79 };
			// Each derived key uses the same password, salt and spin count but a different fixed
			// block key, so the three keys differ only in their last hashing step.
			byte[] intermediateKey1 = EncryptionKeyGeneration(password, saltValueKE, keyBitsKE, spinCount, blockKeyForVerifierHashInput);
			byte[] verifierHashInput = DecryptValue(encryptedVerifierHashInput, intermediateKey1, saltValueKE, keyBitsKE, saltSizeKE);

			byte[] verifierHashInputHash = SHA1Hash(verifierHashInput);

			byte[] blockKeyForVerifierHashValue = new byte[] { 0xd7, 0xaa, 0x0f, 0x6d, 0x30, 0x61, 0x34, 0x4e };
			byte[] intermediateKey2 = EncryptionKeyGeneration(password, saltValueKE, keyBitsKE, spinCount, blockKeyForVerifierHashValue);
			// The verifier value is decrypted to the length of a SHA-1 hash, 20 bytes, so it can
			// be compared with the hash of the decrypted verifier input.
			byte[] verifierHashValue = DecryptValue(encryptedVerifierHashValue, intermediateKey2, saltValueKE, keyBitsKE, (uint)verifierHashInputHash.Length);

			// A mismatch means the keys derived from the password do not fit this file, as happens
			// with a wrong password.
			if( !ArrayEqual(verifierHashInputHash, verifierHashValue ) )
			{
				return null;
			}

			byte[] intermediateKey3 = EncryptionKeyGeneration(password, saltValueKE, keyBitsKE, spinCount, blockKey);
			// The recovered package key is keyBits / 8 bytes long, for example 32 bytes for 256
			// bits.
			byte[] encryptionKeyValue = DecryptValue(encryptedKeyValue, intermediateKey3, saltValueKE, keyBitsKE, keyBitsKE / 8);

			// Decrypt Package
			if( encryptedPackage == null || encryptedPackage.Length < 8 )
			{
				return null;
			}
			// The first 8 bytes give the plain package length. It must fit in the bytes that
			// follow, which also keeps the cast to int in range.
			long packageSize = BitConverter.ToInt64(encryptedPackage, 0);
			if( packageSize < 0 || packageSize > encryptedPackage.Length - 8 )
			{
				return null;
			}
			decryptedPackageSize = (int)packageSize;
			byte[] decryptedPackage = new byte[decryptedPackageSize];

			// Ceiling division over the bytes after the header. With 5008 bytes in total this
			// gives (5000 - 1) / 4096 + 1 = 2 segments: 4096 bytes at offset 8 and 904 bytes at
			// offset 4104.
			numSegment = (encryptedPackage.Length - 8 - 1) / 4096 + 1;
			for( int i = 0; i < numSegment; ++i )
			{
				int encryptedPackageOffset = i * 4096 + 8;
				encryptedPackageSegmentSize = ( i < numSegment - 1 ) ? 4096 : encryptedPackage.Length - encryptedPackageOffset;
				// The last segment is cut to the declared size. For a declared 4990 bytes, segment
				// 1 yields 894 bytes and drops the padding.
				decryptedPackageSegmentSize = Math.Min(4096, decryptedPackageSize - i * 4096);
				// Segments that lie entirely past the declared size are skipped.
				if( decryptedPackageSegmentSize <= 0 )
				{
					break;
				}

				// Each segment's IV is SHA-1 of the keyData salt plus the segment index as 4
				// bytes. It is truncated to blockSize, or padded with 0x36 when the block is
				// longer than 20 bytes.
				byte[] iteratorBuffer = SHA1Hash(saltValueKD,  i);
				byte[] paddedIteratorBuffer = new byte[blockSizeKD];
				for( int j = 0; j < paddedIteratorBuffer.Length; ++j )
				{
					paddedIteratorBuffer[j] = ( j < iteratorBuffer.Length)? iteratorBuffer[j] : (byte)0x36;
				}

				RijndaelManaged aesCrypto = new RijndaelManaged();
				aesCrypto.Mode = CipherMode.CBC;
				aesCrypto.Padding = PaddingMode.Zeros;
				aesCrypto.KeySize = (int)keyBitsKD;
				ICryptoTransform cipher = aesCrypto.CreateDecryptor(encryptionKeyValue, paddedIteratorBuffer);

				MemoryStream mStream = new MemoryStream(encryptedPackage, encryptedPackageOffset, encryptedPackageSegmentSize);
				CryptoStream cStream = new CryptoStream(mStream, cipher, CryptoStreamMode.Read);
				// Zeros padding leaves the plaintext unstripped, and ReadExactly throws if the
				// segment holds fewer bytes than requested.
				cStream.ReadExactly(decryptedPackage, i * 4096, decryptedPackageSegmentSize);
			}

			// FileMode.Create overwrites an existing file at outFileName.
			FileStream fs = new FileStream(outFileName, FileMode.Create);
			fs.Write(decryptedPackage, 0, decryptedPackageSize);
			fs.Close();

			return decryptedPackage;
		}

		/// <summary>
		/// The salt plus password hash is rehashed spinCount times, each time with the index
		/// prepended. The block key is then appended for one final hash.
		/// </summary>
		private static byte[] EncryptionKeyGeneration(string password, byte[] salt, uint keyBits, uint spinCount, byte[] block_key)
		{
			byte[] buffer = null;
			byte[] ret = null;
			//Step 7: Initialize the intermediate key by appending block_key to the final hash value.
			buffer = SHA1Hash(salt, password);
			for( int i = 0; i < spinCount; ++i )
			{
				buffer = SHA1Hash(i, buffer);
			}

			buffer = SHA1Hash(buffer, block_key);

			//Step 8: Normalize the key to the size of the encryption algorithm's key length by truncating or padding.
			ret = new byte[keyBits / 8];
			// The 20-byte hash is truncated or padded with 0x36 to the key length. 128 bits keeps
			// 16 bytes, while 256 bits keeps 20 bytes plus 12 padding bytes.
			for( int i = 0; i < ret.Length; ++i )
			{
				ret[i] = (i < buffer.Length) ? buffer[i] : (byte)0x36;
			}

			return ret;
		}

		private static byte[] DecryptValue(byte[] encryptedBytes, byte[] encryptionKey, byte[] saltValue, uint keySize, uint decryptedByteCount)
		{
			RijndaelManaged aesCrypto = null;
			byte[] decryptedBytes = null;
			CryptoStream cStream = null;
			MemoryStream mStream = null;
			ICryptoTransform cipher = null;

			aesCrypto = new RijndaelManaged();
			aesCrypto.Mode = CipherMode.CBC;
			aesCrypto.KeySize = (int)keySize;
			aesCrypto.Padding = PaddingMode.Zeros;
			// The salt serves as the CBC IV, so it must match the cipher block size or
			// CreateDecryptor throws.
			cipher = aesCrypto.CreateDecryptor(encryptionKey, saltValue);

			decryptedBytes = new byte[decryptedByteCount];
			mStream = new MemoryStream(encryptedBytes, 0, encryptedBytes.Length);
			cStream = new CryptoStream(mStream, cipher, CryptoStreamMode.Read);
			// Only decryptedByteCount bytes are read, which drops the zero padding at the end of
			// the last block.
			cStream.ReadExactly(decryptedBytes, 0, decryptedBytes.Length);

			return decryptedBytes;
		}

		[return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		private static bool ArrayEqual(byte[] array1, byte[] array2)
		{
			// Arrays of different lengths are unequal; otherwise the loop stops at the first
			// differing byte.
			if( array1.Length != array2.Length )
			{
				return false;
			}

			for( int i = 0; i < array1.Length; ++i )
			{
				if( array1[i] != array2[i] )
				{
					return false;
				}
			}

			return true;
		}

		private static byte[] SHA1Hash(byte[] inputBuffer)
		{
			SHA1 shaM = null;

			shaM = SHA1.Create();
			byte[] outputBuffer = shaM.ComputeHash(inputBuffer);
			return outputBuffer;
		}

		private static byte[] SHA1Hash(byte[] hashBuf, byte[] block0)
		{
			byte[] inputBuffer = null;

			inputBuffer = new byte[hashBuf.Length + block0.Length];
			Array.Copy(hashBuf, inputBuffer, hashBuf.Length);
			Array.Copy(block0, 0, inputBuffer, hashBuf.Length, block0.Length);

			byte[] outputBuffer = SHA1Hash(inputBuffer);

			return outputBuffer;
		}

		/// <summary>
		/// The index goes in after the buffer, in BitConverter's byte order.
		/// </summary>
		private static byte[] SHA1Hash(byte[] hashBuf, int block)
		{
			byte[] inputBuffer = null;
			inputBuffer = new byte[hashBuf.Length + 4];
			//Copy the hash buffer to the input buffer
			Array.Copy(hashBuf, inputBuffer, hashBuf.Length);
			//Copy the iterator to the input buffer
			Array.Copy(BitConverter.GetBytes(block), 0, inputBuffer, hashBuf.Length, 4);
			//Calculate the SHA1 value
			byte[] outputBuffer = SHA1Hash(inputBuffer);

			return outputBuffer;
		}

		private static byte[] SHA1Hash(int iterator, byte[] hashBuf)
		{
			byte[] inputBuffer = null;
			// The fixed 24 bytes are a 4-byte index followed by a 20-byte SHA-1 hash, so hashBuf
			// may not be longer than 20 bytes.
			inputBuffer = new byte[24];
			Array.Copy(BitConverter.GetBytes(iterator), inputBuffer, 4);
			Array.Copy(hashBuf, 0, inputBuffer, 4, hashBuf.Length);
			byte[] outputBuffer = SHA1Hash(inputBuffer);

			return outputBuffer;
		}

		private static byte[] SHA1Hash(byte[] salt, string password)
		{
			byte[] buffer = null;

			UnicodeEncoding encoding = new UnicodeEncoding();
			// UnicodeEncoding encodes the password as UTF-16 little-endian with no byte order
			// mark, two bytes per character for most text.
			byte[] passwordBytes = encoding.GetBytes(password);

			//Step 1: Initialize the hash with the salt value.
			buffer = new byte[salt.Length + passwordBytes.Length];
			Array.Copy(salt, buffer, salt.Length);
			Array.Copy(passwordBytes, 0, buffer, salt.Length, passwordBytes.Length);

			//Step 2: Calculate the hash
			byte[] outputBuffer = SHA1Hash(buffer);

			return outputBuffer;
		}
	}
}
