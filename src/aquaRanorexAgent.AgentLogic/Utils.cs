using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace aqua.Dto.Attachments
{
    public class ScreenShot
    {
        public byte[] Image { get; set; }
        public string FileName { get; set; }
        public string CheckSum { get; set; }
    }
}

namespace aqua.Dto.Utils
{
    public static class HashUtil
    {
        /// <summary>
        /// The MD5 hash as hex, each byte written without its leading zero (the form the server compares).
        /// </summary>
        public static string GetIncorrectMD5Hash(byte[] _data)
        {
            // Leading zeros are dropped, so byte 0x0A gives "a" rather than "0a". The hash can be
            // shorter than 32 characters and is not standard hex.
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(_data).Select(b => b.ToString("x")));
        }
    }

    public static class ArrayExtensions
    {
        public static T[] AddToArray<T>(this T[] _array, T _item)
        {
            // A null array counts as empty. A new array is always returned, and the input is left
            // unchanged.
            return (_array ?? new T[0]).Concat(new[] { _item }).ToArray();
        }
    }
}

namespace aqua.Utils
{
    public static class ProgramDetector
    {
        /// <summary>
        /// Looks for a Ranorex installation in the program files folders.
        /// </summary>
        /// <param name="_version">The version of the installed Ranorex.Core</param>
        public static bool CheckRanorexInstalled(out string _version)
        {
            _version = null;
            foreach (var programFiles in new[] { "ProgramFiles", "ProgramFiles(x86)" }.Select(Environment.GetEnvironmentVariable))
            {
                if (string.IsNullOrEmpty(programFiles) || !Directory.Exists(programFiles))
                    continue;
                // The first Ranorex.Core.dll found in any folder whose name starts with "Ranorex"
                // wins, in the order the file system lists them.
                var core = Directory.GetDirectories(programFiles, "Ranorex*")
                    .SelectMany(dir => Directory.GetFiles(dir, "Ranorex.Core.dll", SearchOption.AllDirectories))
                    .FirstOrDefault();
                if (core != null)
                {
                    // GetAssemblyName reads the version from the file's metadata without loading
                    // the assembly.
                    _version = AssemblyName.GetAssemblyName(core).Version.ToString();
                    return true;
                }
            }
            return false;
        }
    }
}
