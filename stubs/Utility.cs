/*
 * Stand-in for the product's common utility library (Zentevik.GALNENIA.SpeechExec.Common): string,
 * directory, file, date and encryption helpers, and the small types they use. Only the members
 * that the service calls are here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Zentevik.GALNENIA.SpeechExec.Common.Enums;
using Zentevik.GALNENIA.SpeechExec.Common.IDs;

namespace Zentevik.GALNENIA.SpeechExec.Common.Enums
{
    public enum FileExistsCheckMethod
    {
        Fast,
        Accurate
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Common.IDs
{
    public enum VariableType
    {
        Explicit,
        Hardware
    }

    /// <summary>A named folder variable of a user, written as %ID% in a path.</summary>
    public class SystemVariable
    {
        public string ID { get; set; }
        public VariableType Type { get; set; }
        public string Value { get; set; }
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Common.Constants
{
    public static class ExtensionConstants
    {
        /// <summary>The dictation file extensions.</summary>
        public static readonly string[] DictationExtensions = { ".dss", ".ds2", ".wav", ".mp3" };

        public static bool isAPredefinedExtension(string extension)
        {
            return DictationExtensions.Contains(extension?.ToLowerInvariant());
        }
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Common.GroupSettings.Exceptions
{
    public class UserNotAuthorizedToStartApplication : Exception
    {
        public UserNotAuthorizedToStartApplication(string message) : base(message) { }
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Common.Utility
{
    public static class StringHelper
    {
        // The characters Windows does not allow in a file name.
        private static readonly char[] DeniedFileNameChars = "<>:\"/\\|?*".ToCharArray();

        public static string GetHexString(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("X2")));
        }

        public static bool compare(this string value, string other, bool ignoreCase)
        {
            return string.Compare(value, other, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) == 0;
        }

        public static bool isDeniedFileNameChar(this char c)
        {
            return c < 32 || DeniedFileNameChars.Contains(c);
        }
    }

    public static class DirectoryHelper
    {
        private static readonly string[] ExecutableExtensions =
            { "exe", "dll", "com", "bat", "cmd", "msi", "msp", "scr", "pif", "cpl", "vbs", "vbe", "js", "jse", "wsf", "wsh", "ps1", "psm1", "sys", "ocx", "sh", "jar" };

        public static bool CommonFastFileExists(string path, FileExistsCheckMethod method = FileExistsCheckMethod.Fast)
        {
            return !string.IsNullOrEmpty(path) && File.Exists(path);
        }

        public static bool isPathAccessible(string path)
        {
            return !string.IsNullOrWhiteSpace(path) && Directory.Exists(path);
        }

        public static bool directoryExists(string path)
        {
            return !string.IsNullOrWhiteSpace(path) && Directory.Exists(path);
        }

        public static void createDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public static void moveFile(string source, string target)
        {
            File.Move(source, target);
        }

        /// <param name="extension">The extension without its dot.</param>
        public static bool isFileExtensionExecutable(string extension)
        {
            return ExecutableExtensions.Contains(extension?.ToLowerInvariant());
        }

        /// <summary>True for a path of the form \\server\share[\...].</summary>
        public static bool validateUNCPath(string path)
        {
            return path != null && Regex.IsMatch(path, @"^\\\\[^\\/:*?""<>|]+\\[^\\/:*?""<>|]+(\\[^\\/:*?""<>|]*)*$");
        }

        /// <summary>True for a rooted path without characters that a path may not hold.</summary>
        public static bool isPathWellFormed(string path)
        {
            return !string.IsNullOrWhiteSpace(path)
                && path.IndexOfAny(Path.GetInvalidPathChars()) < 0
                && Path.IsPathRooted(path);
        }

        /// <summary>Replaces each %ID% in the path with the value of the variable of that ID.</summary>
        public static string resolvePath(string path, SystemVariable[] variables)
        {
            if (string.IsNullOrEmpty(path) || variables == null)
            {
                return path;
            }
            foreach (var variable in variables.Where(v => v != null && !string.IsNullOrEmpty(v.ID)))
            {
                path = Regex.Replace(path, "%" + Regex.Escape(variable.ID) + "%", (variable.Value ?? "").Replace("$", "$$"), RegexOptions.IgnoreCase);
            }
            return path;
        }
    }

    public static class FileHelper
    {
        /// <summary>SHA-256 of the file's bytes as a hex string.</summary>
        public static string ComputeHash(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                return StringHelper.GetHexString(sha.ComputeHash(stream));
            }
        }
    }

    public static class DateHelper
    {
        /// <summary>Parses an ISO 8601 date and time; throws FormatException on any other value.</summary>
        public static DateTime innerDateTimeStringToDateTime(string value)
        {
            return DateTime.ParseExact(value,
                new[] { "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd" },
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
    }

    public static class InputFolderValidator
    {
        /// <summary>True when the folder exists and a file can be written to it and deleted.</summary>
        public static bool CheckInputFolderValidity(string path)
        {
            if (!Directory.Exists(path))
            {
                return false;
            }
            string probe = Path.Combine(path, "." + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
    }

    /// <summary>
    /// Encrypts byte arrays with AES under a key that is built into this stand-in.
    /// </summary>
    public class Encryption
    {
        public static readonly Encryption I = new Encryption();

        private static readonly byte[] BuiltInKey = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("SEEAppInterface stand-in key"));

        public byte[] EncryptByteArray(byte[] data)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = BuiltInKey;
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    byte[] cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                    return aes.IV.Concat(cipher).ToArray();
                }
            }
        }

        public byte[] DecryptByteArray(byte[] data)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = BuiltInKey;
                aes.IV = data.Take(16).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                }
            }
        }
    }
}
