// Stand-in for the device library's file stream: a file of the folder that plays the device
// (see iPhone.cs).
using System;
using System.IO;

namespace SolroNo
{
    public class iPhoneFile : FileStream
    {
        // Shared access: a device file can be opened again while another handle still holds it.
        private iPhoneFile(String path, FileMode fileMode, FileAccess mode)
            : base(path, fileMode, mode, FileShare.ReadWrite | FileShare.Delete)
        {
        }

        /// <summary>
        /// Read opens an existing device file; Write creates it or empties it. Throws when the
        /// file can't be opened.
        /// </summary>
        public static iPhoneFile Open(iPhone phone, String path, FileAccess mode, int res)
        {
            FileMode fileMode = mode == FileAccess.Read ? FileMode.Open : FileMode.Create;
            return new iPhoneFile(phone.Local(path), fileMode, mode);
        }
    }
}
