/*
 * Creates or opens a named shared-memory block of 8 KiB and encodes tagged values into it. Each
 * value starts with a one-byte MapBuffType tag: Int32 values follow as 4 bytes, while String and
 * XMLString values follow as a 4-byte byte count and then their UTF-8 bytes. WriteItem and
 * ReadItem each return the offset just past the item, so consecutive items can be laid out by
 * feeding each result into the next call.
 */
using System;
using System.IO.MemoryMappedFiles;

namespace pbxcommon
{
    /// <summary>
    /// Each value is stored as the item's tag byte, so values must stay below 256 and stay
    /// unchanged for data already written.
    /// </summary>
    public enum MapBuffType
    {
        String = 0,
        Int32 = 1,
        XMLString = 2
    }

    public class StateShare
    {
        private MemoryMappedFile mmf;
        /// <summary>
        /// 8 * 1024 is 8192 bytes; the size is used only when this process creates the map.
        /// </summary>
        private int pageSize = 8 * 1024;
        public string status;
        
        public void Verbose(string format, params object[] args)
        {
            System.Console.WriteLine(format, args);
        }

        /// <summary>
        /// With create false, OpenExisting throws if no map of that name exists; with create true,
        /// CreateNew throws if one already does.
        /// </summary>
        public StateShare(string mapName, bool create)
        {
            if (create == false)
            {
                mmf = MemoryMappedFile.OpenExisting(mapName);
            }
            else
            {              
                mmf = MemoryMappedFile.CreateNew(mapName,pageSize);
                 Verbose("new memory map {0} success", mapName);
            }
    }
        
        /// <summary>
        /// Example: writing "abc" at offset 0 puts the tag at 0, length 3 at bytes 1 to 4 and the
        /// text at 5 to 7, then returns 8; an Int32 written next occupies 8 to 12 and returns 13.
        /// </summary>
        private int WriteItem(MemoryMappedViewAccessor accessor, int offset, Object obj, MapBuffType type)
        {
            if (type == MapBuffType.String || type == MapBuffType.XMLString)
            {
                string buffer =(string) obj;
                accessor.Write(offset, (byte)(type));
                offset++;
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(buffer);

                // The stored length counts UTF-8 bytes, not characters, so non-ASCII text takes
                // more bytes than characters.
                accessor.Write(offset, (uint)(bytes.Length));
                offset += 4;
                accessor.WriteArray(offset, bytes, 0, bytes.Length);
                offset += bytes.Length;

            }

            if (type == MapBuffType.Int32)
            {
                int buffer = (int) obj;
                accessor.Write(offset, (byte)(type));
                offset++;
                accessor.Write(offset, buffer);
                offset += 4;
            }
            return offset;
        }
        
        private int ReadItem(MemoryMappedViewAccessor accessor, int offset, out Object obj, ref MapBuffType type)
        {
            obj = null;
            // An unrecognized tag leaves obj null and moves the offset only past the tag byte.
            type = (MapBuffType)accessor.ReadByte(offset);
            offset++;
            if (type == MapBuffType.Int32)
            {
                obj = accessor.ReadInt32(offset);
                offset += 4;
            }
            if (type == MapBuffType.String || type == MapBuffType.XMLString)
            {
                // Read as Int32 although written as uint; the same 4 bytes are read, and any
                // length under 2^31 comes back unchanged.
                int size = accessor.ReadInt32(offset);
                offset += 4;
                byte[] bytes = new byte[size];

                accessor.ReadArray(offset, bytes, 0, size);
                string text = System.Text.Encoding.UTF8.GetString(bytes);
                offset += size;
                obj = text;
            }
            return offset;
        }

    }
}
