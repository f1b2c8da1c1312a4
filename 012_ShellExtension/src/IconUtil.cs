using System;
using System.Drawing;
using System.IO;

namespace ShellExtension
{
    /// <summary>
    /// Icon files hold one image per size; the handlers pick one of them.
    /// </summary>
    static class IconUtil
    {
        /// <summary>
        /// One single-image icon per image of the .ico, in file order. Each directory entry is 16
        /// bytes after the 6-byte header; its last 4 bytes are the image's offset in the file.
        /// </summary>
        public static Icon[] Split(Icon icon)
        {
            byte[] ico;
            using (MemoryStream stream = new MemoryStream())
            {
                icon.Save(stream);
                ico = stream.ToArray();
            }

            int count = BitConverter.ToUInt16(ico, 4);
            Icon[] icons = new Icon[count];
            for (int i = 0; i < count; i++)
            {
                int entry = 6 + 16 * i;
                int length = BitConverter.ToInt32(ico, entry + 8);
                int offset = BitConverter.ToInt32(ico, entry + 12);

                MemoryStream single = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(single);
                writer.Write((ushort)0);
                writer.Write((ushort)1);
                writer.Write((ushort)1);
                writer.Write(ico, entry, 12);
                writer.Write(6 + 16);
                writer.Write(ico, offset, length);
                single.Position = 0;
                icons[i] = new Icon(single);
            }
            return icons;
        }
    }
}
