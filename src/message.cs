/*
 * Builds and parses framed messages. A frame is a 14-byte head (magic, cmd, seq, flag, length and
 * a CRC32 of the head) and, when length is non-zero, the content followed by its CRC32, with every
 * multi-byte field low byte first. To send, msg_create fills the fields and both CRCs, and
 * msg_to_array serializes them. To receive, bytes are fed one at a time to msg_recv_handler, a
 * state machine kept in msg_step and msg_field_offset, which returns true on the byte that
 * completes a frame whose CRCs match. The decoded frame is then in msg_head and msg_body, and the
 * state is already back at magic for the next frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace spv40_renrelor
{
    class message
    {
        /// <summary>
        /// Serialized low byte first, and matched on receive one byte at a time in that same order.
        /// </summary>
        public const uint msg_magic = 0x58585542;
        /// <summary>
        /// Message types sit in the high byte and are ORed with a command id from below:
        /// MSG_CMD_HANDSHAKE | msg_cmd_type_req gives 0x0110, and the matching reply is 0x0210.
        /// </summary>
        public const ushort msg_cmd_type_req = 0x0100;
        public const ushort msg_cmd_type_rsp = 0x0200;
        public const ushort msg_cmd_type_ntf = 0x0300;

        /// <summary>
        /// Command ids fit in the low byte, so ORing one with a type never overlaps it.
        /// </summary>
        public const ushort MSG_CMD_HANDSHAKE = 0x0010;
        public const ushort MSG_CMD_SET_FLASH_WRITE_AREA = 0x0020;
        public const ushort MSG_CMD_WRITE_FLASH_DATA = 0x0021;
        public const ushort MSG_CMD_SET_FLASH_READ_AREA = 0x0022;
        public const ushort MSG_CMD_READ_FLASH_DATA = 0x0023;
        public const ushort MSG_CMD_END_AND_REBOOT = 0x0024;
        public const ushort MSG_CMD_READ_FLASH_ID = 0x0025;
        public const ushort MSG_CMD_READ_FLASH_SR = 0x0026;
        public const ushort MSG_CMD_WRITE_FLASH_SR = 0x0027;
        public const ushort MSG_CMD_SET_RAM_WRITE_AREA = 0x0028;
        public const ushort MSG_CMD_WRITE_RAM_DATA = 0x0029;
        public const ushort MSG_CMD_SET_RAM_READ_AREA = 0x002A;
        public const ushort MSG_CMD_READ_RAM_DATA = 0x002B;
        public const ushort MSG_CMD_RAM_JUMP = 0x002C;
        public const ushort MSG_CMD_SWITCH_FLASH = 0x002F;

        /// <summary>
        /// Serialized as 14 bytes in this field order: magic 4, cmd 2, seq 1, flag 1, length 2, crc
        /// 4.
        /// </summary>
        public class msg_head_type
        {
            public uint magic = 0;
            public ushort cmd = 0;
            public Byte seq = 0;
            public Byte flag = 0;
            public ushort length = 0;
            /// <summary>
            /// CRC32 of the first 10 serialized head bytes, which is every field before this one.
            /// </summary>
            public uint crc = 0;
        }

        /// <summary>
        /// content holds length bytes, and crc covers the content only, never the head.
        /// </summary>
        public class msg_body_type
        {
            /// <summary>
            /// Starts as an empty array, never null, so callers can Take(length) from a fresh
            /// message whose reply had no body.
            /// </summary>
            public Byte[] content = new Byte[0];
            public UInt32 crc = 0;
        }

        public msg_head_type msg_head;
        public msg_body_type msg_body;

        /// <summary>
        /// Receive states in frame order; msg_field_offset counts the bytes already taken inside
        /// the current multi-byte field.
        /// </summary>
        const int msg_step_magic = 0;
        const int msg_step_cmd = 1;
        const int msg_step_seq = 2;
        const int msg_step_flag = 3;
        const int msg_step_length = 4;
        const int msg_step_head_crc = 5;
        const int msg_step_content = 6;
        const int msg_step_body_crc = 7;

        /// <summary>
        /// The parser position survives between calls, so a frame may be fed in any number of
        /// pieces.
        /// </summary>
        int msg_step = msg_step_magic;
        int msg_field_offset = 0;


        public message()
        {
            msg_head = new msg_head_type();
            msg_body = new msg_body_type();
        }

        /// <summary>
        /// content must be at most 65535 bytes, because length is a 16-bit field. The body is a
        /// copy, so later changes to the caller's array don't reach the message. With empty content
        /// the body is left as it was and msg_to_array omits it.
        /// </summary>
        public void msg_create(UInt16 cmd, Byte seq, Byte flag, Byte[] content)
        {
            msg_head.magic = msg_magic;
            msg_head.cmd = cmd;
            msg_head.seq = seq;
            msg_head.flag = flag;
            msg_head.length = (UInt16)content.Length;
            // Take(10) leaves out the four crc bytes themselves, which still hold their previous
            // value at this point.
            msg_head.crc = crc32.crc_calcu(msg_head_to_array().Take(10).ToArray());
            if (msg_head.length != 0)
            {
                msg_body.content = new Byte[msg_head.length];
                content.CopyTo(msg_body.content, 0);
                msg_body.crc = crc32.crc_calcu(msg_body.content);
            }
        }

        /// <summary>
        /// Each multi-byte field is written low byte first; cmd 0x0110, for example, becomes 0x10
        /// then 0x01.
        /// </summary>
        public Byte[] msg_head_to_array()
        {
            List<Byte> msg_head_array = new List<Byte>();

            msg_head_array.Add((Byte)(msg_head.magic & 0xFF));
            msg_head_array.Add((Byte)((msg_head.magic >> 8) & 0xFF));
            msg_head_array.Add((Byte)((msg_head.magic >> 16) & 0xFF));
            msg_head_array.Add((Byte)((msg_head.magic >> 24) & 0xFF));

            msg_head_array.Add((Byte)(msg_head.cmd & 0xFF));
            msg_head_array.Add((Byte)((msg_head.cmd >> 8) & 0xFF));

            msg_head_array.Add(msg_head.seq);
            msg_head_array.Add(msg_head.flag);

            msg_head_array.Add((Byte)(msg_head.length & 0xFF));
            msg_head_array.Add((Byte)((msg_head.length >> 8) & 0xFF));

            msg_head_array.Add((Byte)(msg_head.crc & 0xFF));
            msg_head_array.Add((Byte)((msg_head.crc >> 8) & 0xFF));
            msg_head_array.Add((Byte)((msg_head.crc >> 16) & 0xFF));
            msg_head_array.Add((Byte)((msg_head.crc >> 24) & 0xFF));

            return msg_head_array.ToArray();
        }

        /// <summary>
        /// The result is content.Length + 4 bytes: the content, then its CRC low byte first.
        /// </summary>
        public Byte[] msg_body_to_array()
        {
            List<Byte> msg_body_array = new List<Byte>();

            msg_body_array.AddRange(msg_body.content);

            msg_body_array.Add((Byte)(msg_body.crc & 0xFF));
            msg_body_array.Add((Byte)((msg_body.crc >> 8) & 0xFF));
            msg_body_array.Add((Byte)((msg_body.crc >> 16) & 0xFF));
            msg_body_array.Add((Byte)((msg_body.crc >> 24) & 0xFF));

            return msg_body_array.ToArray();
        }

        /// <summary>
        /// A zero-length frame is the 14-byte head alone; 16 bytes of content give 14 + 16 + 4 = 34
        /// bytes.
        /// </summary>
        public Byte[] msg_to_array()
        {
            List<Byte> msg_array = new List<Byte>();

            msg_array.AddRange(msg_head_to_array());
            if (msg_head.length != 0)
            {
                msg_array.AddRange(msg_body_to_array());
            }

            return msg_array.ToArray();
        }

        /// <summary>
        /// Discards any partial frame, so the next byte is tested as the first magic byte.
        /// </summary>
        public void msg_recv_init()
        {
            msg_step = msg_step_magic;
            msg_field_offset = 0;
        }

        /// <summary>
        /// Returns true only on the byte that completes a frame whose head CRC matches and, when
        /// length is non-zero, whose body CRC also matches. When a byte breaks a match, err is set
        /// and the do-while runs the same byte again from the magic state, so that byte can still
        /// begin a new frame.
        /// </summary>
        public bool msg_recv_handler(Byte value)
        {
            bool err = false;
            bool msg_got = false;

            do
            {
                switch (msg_step)
                {
                    case msg_step_magic:
                        // A non-matching byte at offset 0 is dropped without a retry, which skips
                        // noise and zero padding between frames.
                        if (msg_field_offset == 0)
                        {
                            if (value == (Byte)(msg_magic & 0xFF))
                            {
                                msg_field_offset++;
                            }
                            err = false;
                        }
                        else if (msg_field_offset == 1)
                        {
                            if (value == (Byte)((msg_magic >> 8) & 0xFF))
                            {
                                msg_field_offset++;
                            }
                            else
                            {
                                // Retrying this byte as offset 0 matters: if the first magic byte
                                // arrives twice in a row, the second one restarts the match
                                // instead of being lost.
                                err = true;
                                msg_field_offset = 0;
                            }
                        }
                        else if (msg_field_offset == 2)
                        {
                            if (value == (Byte)((msg_magic >> 16) & 0xFF))
                            {
                                msg_field_offset++;
                            }
                            else
                            {
                                err = true;
                                msg_field_offset = 0;
                            }
                        }
                        else if (msg_field_offset == 3)
                        {
                            if (value == (Byte)((msg_magic >> 24) & 0xFF))
                            {
                                msg_field_offset = 0;

                                // Cleared here because both CRCs are assembled with OR below and
                                // must start from zero.
                                msg_head.magic = msg_magic;
                                msg_head.cmd = 0;
                                msg_head.seq = 0;
                                msg_head.flag = 0;
                                msg_head.length = 0;
                                msg_head.crc = 0;
                                msg_body.crc = 0;

                                msg_step = msg_step_cmd;
                            }
                            else
                            {
                                err = true;
                                msg_field_offset = 0;
                            }
                        }

                        break;
                    case msg_step_cmd:
                        if (msg_field_offset == 0)
                        {
                            // The low byte arrives first and is assigned; the next byte is shifted
                            // into the high byte.
                            msg_head.cmd = value;
                            msg_field_offset++;
                        }
                        else if (msg_field_offset == 1)
                        {
                            msg_head.cmd |= (ushort)(value << 8);
                            msg_field_offset = 0;
                            msg_step = msg_step_seq;
                        }

                        break;
                    case msg_step_seq:
                        msg_head.seq = value;
                        msg_step = msg_step_flag;

                        break;
                    case msg_step_flag:
                        msg_head.flag = value;
                        msg_step = msg_step_length;

                        break;
                    case msg_step_length:
                        if (msg_field_offset == 0)
                        {
                            // Same two-byte, low-first assembly as cmd; this length decides
                            // whether a body follows the head.
                            msg_head.length = value;
                            msg_field_offset++;
                        }
                        else if (msg_field_offset == 1)
                        {
                            msg_head.length |= (ushort)(value << 8);
                            msg_field_offset = 0;
                            msg_step = msg_step_head_crc;
                        }

                        break;
                    case msg_step_head_crc:
                        // CRC byte n is shifted by 8*n: offset 0 fills bits 0-7, and offset 3
                        // fills bits 24-31.
                        msg_head.crc = msg_head.crc | ((UInt32)value << (msg_field_offset * 8));
                        msg_field_offset++;
                        if (msg_field_offset >= 4)
                        {
                            msg_field_offset = 0;

                            // Re-serializes the decoded fields and hashes the same 10 bytes that
                            // msg_create hashes, so a frame received intact reproduces the sent
                            // CRC.
                            UInt32 msg_head_crc = crc32.crc_calcu(msg_head_to_array().Take(10).ToArray());
                            if (msg_head_crc == msg_head.crc)
                            {
                                // A zero-length frame ends here with no body CRC, and
                                // msg_body.content keeps whatever array it held before.
                                if (msg_head.length == 0)
                                {
                                    msg_got = true;
                                    msg_step = msg_step_magic;
                                }
                                else
                                {
                                    // Sized to exactly length bytes, which the content step fills
                                    // from index 0.
                                    msg_body.content = new Byte[msg_head.length];
                                    msg_step = msg_step_content;
                                }
                            }
                            else
                            {
                                // The frame is dropped and, because err is set, its last CRC byte
                                // is retried as a possible start of magic.
                                err = true;
                                msg_step = msg_step_magic;
                            }

                        }

                        break;
                    case msg_step_content:
                        msg_body.content[msg_field_offset++] = value;
                        // After length content bytes the offset is reset for the four body CRC
                        // bytes.
                        if (msg_field_offset >= msg_head.length)
                        {
                            msg_field_offset = 0;

                            msg_step = msg_step_body_crc;
                        }

                        break;
                    case msg_step_body_crc:
                        // Assembled with OR onto msg_body.crc, which the magic step clears.
                        msg_body.crc = msg_body.crc | ((UInt32)value << (msg_field_offset * 8));
                        msg_field_offset++;
                        if (msg_field_offset >= 4)
                        {
                            msg_field_offset = 0;

                            UInt32 msg_body_crc = crc32.crc_calcu(msg_body.content);
                            if (msg_body_crc == msg_body.crc)
                            {
                                msg_got = true;
                            }
                            else
                            {
                                // A body CRC mismatch drops the whole frame and retries the last
                                // CRC byte as a magic start.
                                err = true;
                            }
                            // Either way the state returns to magic, so the same instance can
                            // parse the next frame.
                            msg_step = msg_step_magic;
                        }

                        break;

                    // An unknown state restarts at magic without retrying the byte.
                    default:
                        msg_step = msg_step_magic;
                        err = false;
                        break;
                }

            } while (err);

            return msg_got;
        }
    }
}
