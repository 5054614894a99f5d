/*
 * Reads and builds update packages: OPC zip archives whose parts are named by a FileIds number
 * plus ".e1c". ExtractFile finds the part for one id and copies it to a scratch file under the
 * user app-data folder. It then writes "<id>.e1f" there, either by DES-decrypting the scratch file
 * or by copying it, as the Encrypt flag in Files says. GetVersionInPackage extracts the release,
 * firmware and first model entries and chains the line-based XML parsers into one dotted version
 * string. AddFileToZip and EncryptFile do the writing side, and ClearAppData wipes the app-data
 * folder but keeps the EULA marker.
 */
namespace E1SWUpdater
{
    using System.IO;
    using System.Windows.Forms;
    using System.IO.Packaging;
    using System.Security.Cryptography;
    using System.Text;
    using System.Linq;
    using System;
    using System.Collections.Generic;

    public class E1Updater
    {
        /// <summary>
        /// Each numeric value is both the index into Files and the part name looked up in a
        /// package: CURRBAT is 0, MODEL25 is 43 and COUNT_OF is 44, the number of entries in Files.
        /// Reordering or inserting members changes which part and which Files entry an id means.
        /// </summary>
        public enum FileIds
        {
            CURRBAT = 0,
            RELEASE,
            BOOTPIC1,
            BOOTPIC2,
            FW0ERAM,
            FW0IRAM,
            FW0VERSION,
            FW2ERAM,
            FW2IRAM,
            FW1VERSION,
            SOUND1,
            SOUND2,
            SOUND3,
            SOUND4,
            SOUND5,
            SOUND6,
            SOUND7,
            SOUND8,
            SOUND9,
            MODEL1,
            MODEL2,
            MODEL3,
            MODEL4,
            MODEL5,
            MODEL6,
            MODEL7,
            MODEL8,
            MODEL9,
            MODEL10,
            MODEL11,
            MODEL12,
            MODEL13,
            MODEL14,
            MODEL15,
            MODEL16,
            MODEL17,
            MODEL18,
            MODEL19,
            MODEL20,
            MODEL21,
            MODEL22,
            MODEL23,
            MODEL24,
            MODEL25,

            COUNT_OF
        }

        /// <summary>
        /// An immutable entry in the package table: the path inside the source tree, whether the
        /// part is stored DES-encrypted, the target folder (empty for the root) and the target file
        /// name.
        /// </summary>
        public struct FilesItem
        {
            FileIds id;
            bool encrypt;
            string sourcePath;
            string targetPath;
            string targetName;

            public FilesItem(FileIds id, bool encrypt, string sourcePath, string targetPath, string targetName)
            {
                this.encrypt = encrypt;
                this.id = id;
                this.sourcePath = sourcePath;
                this.targetPath = targetPath;
                this.targetName = targetName;
            }
            public FileIds Id { get { return this.id; } }
            public bool Encrypt { get { return this.encrypt; } }

            public string SourcePath { get { return this.sourcePath; } }


            public string TargetPath { get { return this.targetPath; } }
            public string TargetName { get { return this.targetName; } }
        }

        // Each file in the update package needs to be in this list
        // if this is not updated this test update will not work
        public static readonly IList<FilesItem> Files = Array.AsReadOnly(new FilesItem[]
        {
            new FilesItem(FileIds.CURRBAT, true, "root/currbatt.xml", String.Empty, "currbatt.xml"),
            new FilesItem(FileIds.RELEASE, true, "root/release.xml", String.Empty, "release.xml"),
            new FilesItem(FileIds.BOOTPIC1, false, "bootpics/BOOTPIC_BRIMEREL.BMP", String.Empty, "BOOTPIC.BMP"),
            new FilesItem(FileIds.BOOTPIC2, false, "bootpics/BOOTPIC2_BRIMEREL.BMP", String.Empty, "BOOTPIC2.BMP"),
            new FilesItem(FileIds.FW0ERAM, false, "root/FW0/eram.bin", "FW0", "eram.bin"),
            new FilesItem(FileIds.FW0IRAM, false, "root/FW0/iram.bin", "FW0", "iram.bin"),
            new FilesItem(FileIds.FW0VERSION, true, "root/FW0/version.xml", "FW0", "version.xml"),
            new FilesItem(FileIds.FW2ERAM, false, "root/FW2/eram.bin", "FW2", "eram.bin"),
            new FilesItem(FileIds.FW2IRAM, false, "root/FW2/iram.bin", "FW2", "iram.bin"),
            new FilesItem(FileIds.FW1VERSION, true, "root/FW2/version.xml", "FW2", "version.xml"),
            new FilesItem(FileIds.SOUND1, false, "root/SOUND/alarm.wav", "SOUND", "alarm.wav"),
            new FilesItem(FileIds.SOUND2, false, "root/SOUND/beep.wav", "SOUND", "beep.wav"),
            new FilesItem(FileIds.SOUND3, false, "root/SOUND/click.wav", "SOUND", "click.wav"),
            new FilesItem(FileIds.SOUND4, false, "root/SOUND/doublebeep.wav", "SOUND", "doublebeep.wav"),
            new FilesItem(FileIds.SOUND5, false, "root/SOUND/error.wav", "SOUND", "error.wav"),
            new FilesItem(FileIds.SOUND6, false, "root/SOUND/info.wav", "SOUND", "info.wav"),
            new FilesItem(FileIds.SOUND7, false, "root/SOUND/keypress.wav", "SOUND", "keypress.wav"),
            new FilesItem(FileIds.SOUND8, false, "root/SOUND/tripleclick.wav", "SOUND", "tripleclick.wav"),
            new FilesItem(FileIds.SOUND9, false, "root/SOUND/warning.wav", "SOUND", "warning.wav"),
            new FilesItem(FileIds.MODEL1, true, "root/model1/model.xml", "model1", "model.xml"),
            new FilesItem(FileIds.MODEL2, true, "root/model2/model.xml", "model2", "model.xml"),
            new FilesItem(FileIds.MODEL3, true, "root/model3/model.xml", "model3", "model.xml"),
            new FilesItem(FileIds.MODEL4, true, "root/model4/model.xml", "model4", "model.xml"),
            new FilesItem(FileIds.MODEL5, true, "root/model5/model.xml", "model5", "model.xml"),
            new FilesItem(FileIds.MODEL6, true, "root/model6/model.xml", "model6", "model.xml"),
            new FilesItem(FileIds.MODEL7, true, "root/model7/model.xml", "model7", "model.xml"),
            new FilesItem(FileIds.MODEL8, true, "root/model8/model.xml", "model8", "model.xml"),
            new FilesItem(FileIds.MODEL9, true, "root/model9/model.xml", "model9", "model.xml"),
            new FilesItem(FileIds.MODEL10, true, "root/model10/model.xml", "model10", "model.xml"),
            new FilesItem(FileIds.MODEL11, true, "root/model11/model.xml", "model11", "model.xml"),
            new FilesItem(FileIds.MODEL12, true, "root/model12/model.xml", "model12", "model.xml"),
            new FilesItem(FileIds.MODEL13, true, "root/model13/model.xml", "model13", "model.xml"),
            new FilesItem(FileIds.MODEL14, true, "root/model14/model.xml", "model14", "model.xml"),
            new FilesItem(FileIds.MODEL15, true, "root/model15/model.xml", "model15", "model.xml"),
            new FilesItem(FileIds.MODEL16, true, "root/model16/model.xml", "model16", "model.xml"),
            new FilesItem(FileIds.MODEL17, true, "root/model17/model.xml", "model17", "model.xml"),
            new FilesItem(FileIds.MODEL18, true, "root/model18/model.xml", "model18", "model.xml"),
            new FilesItem(FileIds.MODEL19, true, "root/model19/model.xml", "model19", "model.xml"),
            new FilesItem(FileIds.MODEL20, true, "root/model20/model.xml", "model20", "model.xml"),
            new FilesItem(FileIds.MODEL21, true, "root/model21/model.xml", "model21", "model.xml"),
            new FilesItem(FileIds.MODEL22, true, "root/model22/model.xml", "model22", "model.xml"),
            new FilesItem(FileIds.MODEL23, true, "root/model23/model.xml", "model23", "model.xml"),
            new FilesItem(FileIds.MODEL24, true, "root/model24/model.xml", "model24", "model.xml"),
            new FilesItem(FileIds.MODEL25, true, "root/model25/model.xml", "model25", "model.xml")
        });


        // DO NOT CHANGE AS EXISTING UPDATE PACKAGES WILL FAIL
        public static string ExtractFile(FileIds fileId, string packagePath, string outputFolder = null)
        {
            // This stays null when no part matches the id or when anything throws, so callers
            // treat null as failure.
            string outputPath = null;
            try
            {
                // For example, FileIds.FW0VERSION gives 6, so the part sought is "6.e1c" and the
                // result is written as "6.e1f".
                int i = (int)fileId;
                using (Package zip = System.IO.Packaging.Package.Open(packagePath, FileMode.Open, FileAccess.Read))
                {
                    foreach (PackagePart part in zip.GetParts())
                    {
                        // The part URI "/6.e1c" becomes "6.e1c", so only parts at the package root
                        // can match.
                        if (i.ToString() + ".e1c" == GetFilenameFromUri(part.Uri))
                        {
                            string extractedPath;
                            if (outputFolder == null)
                            {
                                // Every extraction into the same folder reuses the scratch name
                                // "ec.f".
                                extractedPath = Application.UserAppDataPath + "/" + "ec.f";
                                outputPath = Application.UserAppDataPath + "/" + i.ToString() + ".e1f";
                            }
                            else
                            {
                                // The output subfolder under app data is created first, because
                                // File.OpenWrite and File.Copy do not create missing folders.
                                Directory.CreateDirectory(Application.UserAppDataPath + "/" + outputFolder + "/");
                                extractedPath = Application.UserAppDataPath + "/" + outputFolder + "/" + "/" + "ec.f";
                                outputPath = Application.UserAppDataPath + "/" + outputFolder + "/" + i.ToString() + ".e1f";
                            }
                           
                            // Old files are removed first. File.Copy without overwrite throws if
                            // the target exists, and OpenWrite does not truncate a longer existing
                            // file, so stale trailing bytes would remain.
                            if (File.Exists(outputPath))
                            {
                                File.Delete(outputPath);
                            }
                            if (File.Exists(extractedPath))
                            {
                                File.Delete(extractedPath);
                            }

                            // This copies the compressed part's contents into the scratch file in
                            // 4096-byte chunks until Read returns 0.
                            using (Stream input = part.GetStream(FileMode.Open, FileAccess.Read))
                            using (Stream output = File.OpenWrite(extractedPath))
                            {
                                // allocate the buffer once (minimize mem alloc)
                                byte[] buffer = new byte[4096];
                                int bytesRead;

                                while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    output.Write(buffer, 0, bytesRead);
                                }
                            }

                            // Indexing Files by the id value is valid only while the Files order
                            // matches the FileIds numbering.
                            if (Files[i].Encrypt)
                            {
                                // The key must match the one used by EncryptFile when the package
                                // was built, or decryption throws and the catch below returns
                                // null.
                                DecryptFile(extractedPath, outputPath, AVain);
                            }
                            else
                            {
                                File.Copy(extractedPath, outputPath);
                            }


                            // The scratch file is removed once the output exists, so only
                            // "<id>.e1f" is left behind.
                            if (File.Exists(extractedPath))
                            {
                                System.IO.File.Delete(extractedPath);
                            }
                            // Only the first matching part is extracted.
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A missing package, a bad archive, an IO error or a decryption failure all end
                // here.
                outputPath = null;
            }
            return outputPath;
        }

        /// <summary>
        /// Reads the whole input into memory and writes it through a DES CryptoStream. The ASCII
        /// bytes of sKey serve as both key and IV, so sKey must be 8 ASCII characters (64 bits) or
        /// setting Key throws. DecryptFile with the same key reverses it.
        /// </summary>
        public static void EncryptFile(string sInputFilename, string sOutputFilename, string sKey)
        {
            FileStream fsInput = new FileStream(sInputFilename, FileMode.Open, FileAccess.Read);
            FileStream fsEncrypted = new FileStream(sOutputFilename, FileMode.Create, FileAccess.Write);
            DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
            DES.Key = System.Text.Encoding.ASCII.GetBytes(sKey);
            DES.IV = System.Text.Encoding.ASCII.GetBytes(sKey);
            ICryptoTransform desencrypt = DES.CreateEncryptor();
            CryptoStream cryptostream = new CryptoStream(fsEncrypted, desencrypt, CryptoStreamMode.Write);
            byte[] bytearrayinput = new byte[fsInput.Length];
            fsInput.Read(bytearrayinput, 0, bytearrayinput.Length);
            cryptostream.Write(bytearrayinput, 0, bytearrayinput.Length);
            // Closing the CryptoStream writes the final padded block, so it must be closed before
            // the output is read.
            cryptostream.Close();
            fsInput.Close();
            fsEncrypted.Close();
        }

        /// <summary>
        /// Uses the same key and IV derivation as EncryptFile. The output is decoded as text and
        /// written again through a StreamWriter, which fits the entries Files marks for encryption,
        /// all of them XML.
        /// </summary>
        public static void DecryptFile(string sInputFilename, string sOutputFilename, string sKey)
        {
            DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
            DES.Key = System.Text.Encoding.ASCII.GetBytes(sKey);
            DES.IV = System.Text.Encoding.ASCII.GetBytes(sKey);
            // The files are closed also when decrypting throws.
            using (FileStream fsread = new FileStream(sInputFilename, FileMode.Open, FileAccess.Read))
            using (StreamWriter fsDecrypted = new StreamWriter(sOutputFilename))
            {
                ICryptoTransform desdecrypt = DES.CreateDecryptor();
                CryptoStream cryptostreamDecr = new CryptoStream(fsread, desdecrypt, CryptoStreamMode.Read);
                fsDecrypted.Write(new StreamReader(cryptostreamDecr).ReadToEnd());
                fsDecrypted.Flush();
            }
        }

        /// <summary>
        /// Opens or creates the package and stores one file as a part named by its bare file name.
        /// For example, "C:\pkg\6.e1c" becomes part "/6.e1c", which ExtractFile then finds for id
        /// 6.
        /// </summary>
        public static void AddFileToZip(string zipFilename, string fileToAdd)
        {
            using (Package zip = System.IO.Packaging.Package.Open(zipFilename, FileMode.OpenOrCreate))
            {
                // The part is named by the bare file name: /<name>
                string destFilename = Path.GetFileName(fileToAdd);
                Uri uri = PackUriHelper.CreatePartUri(new Uri(destFilename, UriKind.Relative));
                // A part with the same name is deleted first, so adding a file again replaces its
                // content instead of throwing.
                if (zip.PartExists(uri))
                {
                    zip.DeletePart(uri);
                }
                PackagePart part = zip.CreatePart(uri, "", CompressionOption.Normal);

                // Copy the data to the Document Part
                using (FileStream fileStream = new FileStream(fileToAdd, FileMode.Open, FileAccess.Read))
                {
                    using (Stream dest = part.GetStream())
                    {
                        CopyStream(fileStream, dest);
                    }
                }
            }
        }

        /// <summary>
        /// Copies until Read returns 0. The buffer is at most 4096 bytes, so a 1000-byte file is
        /// read in one 1000-byte pass.
        /// </summary>
        public static void CopyStream(FileStream inputStream, Stream outputStream)
        {
            // For an empty file the buffer has length 0, so the first Read returns 0 and nothing
            // is written.
            long bufferSize = inputStream.Length < 4096 ? inputStream.Length : 4096;
            byte[] buffer = new byte[bufferSize];
            int bytesRead = 0;
            while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                outputStream.Write(buffer, 0, bytesRead);
            }
        }

        /// <summary>
        /// ExtractFile decrypts with this key, so its ASCII bytes become the DES key and IV. It has
        /// to be 8 characters long and the same as the key the packages were encrypted with.
        /// </summary>
        public const string AVain = "CHANGEME";

        /// <summary>
        /// Creates a fresh random DES key and returns its bytes decoded as an ASCII string.
        /// </summary>
        public static string GenerateKey()
        {
            DESCryptoServiceProvider des = (DESCryptoServiceProvider)DESCryptoServiceProvider.Create();
            return Encoding.ASCII.GetString(des.Key);
        }

        /// <summary>
        /// Deletes the whole app-data tree, ignoring any failure, and keeps only the EULA marker.
        /// </summary>
        public static void ClearAppData()
        {
            // The marker is read before the delete, because afterwards it would always be gone.
            bool eula = IsEulaShown();
            try
            {
                Directory.Delete(Application.UserAppDataPath, true);                                
            }
            catch (Exception)
            {
            }
            if (eula)
            {
                SetEulaShown();
            }
        }

        /// <summary>
        /// Only the marker file's presence counts, and its content is never read.
        /// </summary>
        public static bool IsEulaShown()
        {
            return File.Exists(Application.UserAppDataPath + "\\eulash.own");
        }

        /// <summary>
        /// Writes the marker file with "true". Errors are swallowed, so a failed write only means
        /// the EULA counts as not shown.
        /// </summary>
        public static void SetEulaShown()
        {
            try
            {
                StreamWriter sw = new StreamWriter(Application.UserAppDataPath + "/" + "eulash.own");
                sw.WriteLine("true");
                sw.Close();
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Takes the first line containing "&lt;version" and keeps the text after its first double
        /// quote. For value="1.2.3" it returns "1.2" and drops the last component; for value="1.2"
        /// it returns "1.2" whole. It returns "" when the file is missing or has no such line.
        /// </summary>
        public static string GetReleaseVersion(string releaseXml)
        {
            if (File.Exists(releaseXml))
            {
                string[] tmp = File.ReadAllLines(releaseXml);

                for (int i = 0; i < tmp.Length; i++)
                {
                    if (tmp[i].Contains("<version"))
                    {
                        string itemTmp = tmp[i].Substring(tmp[i].IndexOf('"') + 1);
                        int firstIndexOfDot = itemTmp.IndexOf('.');
                        int lastIndexOfDot = itemTmp.LastIndexOf('.');

                        // At most one dot in the version: return it whole
                        if (firstIndexOfDot == lastIndexOfDot)
                        {
                            return itemTmp.Remove(itemTmp.IndexOf('"'));
                        }

                        // If the version has two or more dots, everything from the last dot on is
                        // cut off, including the closing quote.
                        return itemTmp.Remove(lastIndexOfDot);
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Builds "release.programmer.firmware.model" from the package. For example, release
        /// "1.2.3", firmware 1.2 and model 1 version 7 give "1.2.3.102.001.007". A piece whose
        /// extraction fails is left out, so a missing release entry makes the string start with
        /// ".".
        /// </summary>
        public static string GetVersionInPackage(string updatePackageFilePath, string extractFolder) 
        {
            string path;
            string version = string.Empty;

            // The extracted files stay under app data in extractFolder after the call.
            if ((path = ExtractFile(FileIds.RELEASE, updatePackageFilePath, extractFolder)) != null)
            {
                version += GetReleaseVersion(path);
                version += "." + GetProgrammerVersionFromReleaseXmlString(path);
            }

       
            if ((path = ExtractFile(FileIds.FW0VERSION, updatePackageFilePath, extractFolder)) != null)
            {
                version += "." + GetFirmwareVersion(path);
            }

            if ((path = ExtractFile(FileIds.MODEL1, updatePackageFilePath, extractFolder)) != null)
            {
                version += "." + GetModelNumberAndVersion(1, path);
            }

            return version;
        }


        /// <summary>
        /// Returns the text between the last dot on the first "&lt;version" line and the next
        /// double quote, so value="1.2.3" gives "3". GetVersionInPackage joins it to
        /// GetReleaseVersion's "1.2".
        /// </summary>
        public static string GetProgrammerVersionFromReleaseXmlString(string releaseXml)
        {
            if (File.Exists(releaseXml))
            {
                string[] tmp = File.ReadAllLines(releaseXml);

                for (int i = 0; i < tmp.Length; i++)
                {
                    if (tmp[i].Contains("<version"))
                    {
                        string itemTmp = tmp[i].Substring(tmp[i].LastIndexOf('.') + 1);
                        return itemTmp.Remove(itemTmp.IndexOf('"'));
                    }
                }
            }
            return string.Empty;
        }


        /// <summary>
        /// Turns the first "&lt;firmware&gt;" line into a digit string. For
        /// "&lt;firmware&gt;1.2.3&lt;/firmware&gt;" the text after '&gt;' is
        /// "1.2.3&lt;/firmware&gt;". Removing index 1 gives "12.3&lt;/firmware&gt;", cutting at the
        /// first dot gives "12", and padding to three digits gives "102". The value "1.12.3" gives
        /// "112".
        /// </summary>
        public static string GetFirmwareVersion(string versionXml)
        {
            string version = string.Empty;
            if (File.Exists(versionXml))
            {
                string[] tmp = File.ReadAllLines(versionXml);

                for (int i = 0; i < tmp.Length; i++)
                {
                    if (tmp[i].Contains("<firmware>"))
                    {
                        tmp[i] = tmp[i].Substring(tmp[i].IndexOf('>') + 1);
                        tmp[i] = tmp[i].Remove(1, 1);
                        tmp[i] = tmp[i].Remove(tmp[i].IndexOf('.'));
                        if (tmp[i].Length == 2)
                        {
                            // A two-digit result is padded after its first digit, so the minor
                            // part always takes two digits.
                            tmp[i] = tmp[i].Substring(0, 1) + "0" + tmp[i].Substring(1, 1);
                        }
                        version += tmp[i];
                        break;
                    }
                }
            }

            return version;
        }

        /// <summary>
        /// Formats the model number and the version attribute as three digits each, so model 1 with
        /// value="7" gives "001.007". If no "&lt;version" line exists the result ends with a bare
        /// "001.", and a non-numeric value makes Convert.ToInt32 throw.
        /// </summary>
        public static string GetModelNumberAndVersion(int nbr, string modelXml)
        {
            string version = string.Empty;

            if (File.Exists(modelXml))
            {
                // The prefix is added only when the file exists, so a missing file returns "".
                version += string.Format("{0:d3}.", nbr);
                string[] tmp = File.ReadAllLines(modelXml);

                for (int i = 0; i < tmp.Length; i++)
                {
                    if (tmp[i].Contains("<version"))
                    {
                        tmp[i] = tmp[i].Substring(tmp[i].IndexOf('"') + 1);
                        tmp[i] = tmp[i].Remove(tmp[i].IndexOf('"'));
                        nbr = Convert.ToInt32(tmp[i]);
                        version += string.Format("{0:d3}", nbr);
                        break;
                    }
                }
            }
            return version;
        }

        /// <summary>
        /// Drops only the first character of the URI's original string, the leading '/' of a part
        /// URI. A part in a folder such as "/dir/6.e1c" becomes "dir/6.e1c".
        /// </summary>
        private static string GetFilenameFromUri(Uri uri)
        {
            bool skipFirst = true;
            var builder = new System.Text.StringBuilder(uri.OriginalString.Length);
            foreach (var c in uri.OriginalString)
            {
                if (skipFirst)
                {
                    skipFirst = false;
                    continue;
                }

                builder.Append(c);
            }
            return builder.ToString();
        }
    }
}
