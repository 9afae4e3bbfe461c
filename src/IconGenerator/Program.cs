/*
 * Extracts the preview image embedded in a drawing file and saves it as a bitmap, driven from the
 * command line. Main checks for three arguments and an exact third argument, deletes any old
 * output, then calls GetDwgImage; on an IOException it retries from a copy placed beside the
 * output. GetDwgImage follows offsets stored in the drawing to reach the preview, adds a bitmap
 * file header when the preview needs one, and re-encodes the result through System.Drawing. Every
 * failure is swallowed, so the process never reports an error.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DwgThumbnailHelper
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // Any other argument count exits silently; the arguments are the drawing path, the
                // output bitmap path and a literal that must match exactly, case included.
                if (args.Length == 3)
                {
                    var dwgFileName = args[0];

                    var bmpFileName = args[1];

                    var executeCmd = args[2];

                    if (!executeCmd.Equals("Autodesk"))
                    {
                        return;
                    }

                    if (File.Exists(dwgFileName))
                    {
                        var roamingFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                        var writeFlag = false;

                        // Gathers both explicit and inherited rules on the roaming application
                        // data folder, with identities resolved to account names.
                        var authorizationRules = Directory.GetAccessControl(roamingFolderPath).GetAccessRules(true, true, typeof(NTAccount));

                        // writeFlag turns true on the first Allow rule, whatever its rights or
                        // identity; if there are only Deny rules or no rules, nothing is written.
                        foreach (FileSystemAccessRule item in authorizationRules)
                        {
                            if (item.AccessControlType == AccessControlType.Allow)
                            {
                                writeFlag = true;
                                break;
                            }
                        }
                        if (writeFlag)
                        {
                            // Deleting first means a failed extraction leaves no stale bitmap
                            // behind.
                            if (File.Exists(bmpFileName))
                            {
                                File.Delete(bmpFileName);
                            }

                            try
                            {
                                GetDwgImage(dwgFileName, bmpFileName);
                            }
                            catch (IOException)
                            {
                                // An IOException, for example when the drawing is locked, triggers
                                // a second attempt on a copy named like Plan_Temp.dwg in the
                                // output folder, which is deleted after a successful read.
                                try
                                {
                                    var tempDwgPath = Path.GetDirectoryName(bmpFileName) + "\\" + Path.GetFileNameWithoutExtension(dwgFileName) + "_Temp.dwg";
                                    if (File.Exists(tempDwgPath))
                                    {
                                        File.Delete(tempDwgPath);
                                    }
                                    File.Copy(dwgFileName, tempDwgPath);
                                    GetDwgImage(tempDwgPath, bmpFileName);
                                    if (File.Exists(tempDwgPath))
                                    {
                                        File.Delete(tempDwgPath);
                                    }
                                }
                                catch (Exception)
                                {
                                    //ignored
                                }
                            }
                            catch (Exception)
                            {
                                //ignored
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                //ignored
            }
        }

        public static void GetDwgImage(string dwgFileName, string bmpFileName)
        {
            #region Variable Declarations

            FileStream oFileStream = null;
            int nThumbnailPosition = 0;
            BinaryReader oBinaryReader = null;
            int nHeaderStartPosition = 0;
            int nBitMapSize = 0;
            byte nPreviewType = 0;
            short nBitCount = 0;
            MemoryStream oMemoryStream = new MemoryStream();
            BinaryWriter oBinaryWriter = new BinaryWriter(oMemoryStream);
            Image oImage = null;
            #endregion Variable Declarations
            oFileStream = new FileStream(dwgFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            oBinaryReader = new BinaryReader(oFileStream);
            // Reads a 32-bit little-endian offset from a fixed position; the preview's type byte,
            // header position and size are read at a fixed distance past that offset.
            oFileStream.Seek(0x0D, SeekOrigin.Begin);
            nThumbnailPosition = oBinaryReader.ReadInt32();
            oFileStream.Seek(nThumbnailPosition + 30, SeekOrigin.Begin);
            nPreviewType = oBinaryReader.ReadByte();
            nHeaderStartPosition = oBinaryReader.ReadInt32();
            nBitMapSize = oBinaryReader.ReadInt32();
            oFileStream.Seek(nHeaderStartPosition + 14, SeekOrigin.Begin);
            nBitCount = oBinaryReader.ReadInt16();
            oFileStream.Seek(nHeaderStartPosition, SeekOrigin.Begin);
            byte[] oPreviewBytes = oBinaryReader.ReadBytes(nBitMapSize);
            // For type 2, the preview bytes start at the bitmap info header, so a 14-byte file
            // header is written first: signature, total file size, a reserved zero and the pixel
            // data offset.
            if (nPreviewType == 2)
            {
                oBinaryWriter.Write((short)0x4D42);
                oBinaryWriter.Write(14 + nBitMapSize);
                oBinaryWriter.Write(0);
                // The offset skips the file header, a 40-byte info header and, at 8 bits or fewer,
                // a palette of 4 bytes per colour; 8-bit gives 14+40+1024=1078, and 24-bit gives
                // 54.
                oBinaryWriter.Write(14 + 40 + (nBitCount <= 8 ? 4 << nBitCount : 0));
            }
            oBinaryWriter.Write(oPreviewBytes);
            oBinaryReader.Close();
            oFileStream.Close();
            // Rewinds so that decoding starts at the header; previews of other types are copied as
            // they are and must be in a format Image.FromStream can read.
            oMemoryStream.Seek(0, SeekOrigin.Begin);
            oImage = Image.FromStream(oMemoryStream);
            // The output is always saved as BMP, whatever the preview's own format.
            oImage.Save(bmpFileName, System.Drawing.Imaging.ImageFormat.Bmp);
            oBinaryWriter.Close();
            oMemoryStream.Close();
            oImage.Dispose();
        }
    }
}
