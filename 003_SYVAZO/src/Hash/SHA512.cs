/*
 * Computes a SHA-512 digest of a file (given as FileInfo or path), a byte array or a stream, and
 * returns it as uppercase hexadecimal with no separators. The file overloads open the file
 * read-only and pass it to the stream overload.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace SYVAZO.Hash
{
  public class SHA512
  {
    public static string CalculateHash(FileInfo fInfo)
    {
      return CalculateHash(fInfo.FullName);
    }

    public static string CalculateHash(string path)
    {
      using (FileStream stream = File.OpenRead(path))
      {
        return CalculateHash(stream);
      }
    }

    public static string CalculateHash(byte[] data)
    {
      using (SHA512CryptoServiceProvider cryptoProvider = new SHA512CryptoServiceProvider())
      {
        // BitConverter gives pairs such as "0A-1B"; removing the dashes gives "0A1B", so the
        // 64-byte digest becomes 128 characters.
        return BitConverter.ToString(cryptoProvider.ComputeHash(data)).ToUpper().Replace("-", "");
      }
    }

    public static string CalculateHash(Stream data)
    {
      using (SHA512CryptoServiceProvider cryptoProvider = new SHA512CryptoServiceProvider())
      {
        return BitConverter.ToString(cryptoProvider.ComputeHash(data)).ToUpper().Replace("-", "");
      }
    }
  }
}
