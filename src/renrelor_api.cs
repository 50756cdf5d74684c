/*
 * Talks to a device with the framed messages of message, over one OUT and one IN endpoint. Each
 * command method builds a request with msg_create and passes it to renrelor_transmit, which writes
 * it in zero-padded 512-byte chunks and then feeds incoming 512-byte packets to the reply parser
 * until a frame completes or the deadline passes. renrelor_init must run before any command,
 * because transmit needs the stored log, handle and endpoints. Area commands send a 16-byte body
 * of address, length and slice size, while data commands carry or return raw bytes. The command
 * methods fold transmit's distinct error codes into -1, so the cause appears only in the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace spv40_renrelor
{
    /// <summary>
    /// Command layer. Each method builds one request, exchanges it through renrelor_transmit, and
    /// accepts the reply only if its cmd is the same id with the response type. Methods return 0 on
    /// success and -1 on any failure.
    /// </summary>
    class renrelor_api
    {
        /// <summary>
        /// Length of every transfer in both directions: each write sends exactly this many bytes,
        /// and each read offers a buffer of this size.
        /// </summary>
        readonly int usb_pack_size = 512;

        /// <summary>
        /// Mirrors libusb's error codes. Only LIBUSB_SUCCESS and LIBUSB_ERROR_TIMEOUT are tested
        /// here, and any other non-zero result counts as failure.
        /// </summary>
        enum libusb_error
        {
            LIBUSB_SUCCESS = 0,
            LIBUSB_ERROR_IO = -1,
            LIBUSB_ERROR_INVALID_PARAM = -2,
            LIBUSB_ERROR_ACCESS = -3,
            LIBUSB_ERROR_NO_DEVICE = -4,
            LIBUSB_ERROR_NOT_FOUND = -5,
            LIBUSB_ERROR_BUSY = -6,
            LIBUSB_ERROR_TIMEOUT = -7,
            LIBUSB_ERROR_OVERFLOW = -8,
            LIBUSB_ERROR_PIPE = -9,
            LIBUSB_ERROR_INTERRUPTED = -10,
            LIBUSB_ERROR_NO_MEM = -11,
            LIBUSB_ERROR_NOT_SUPPORTED = -12,
            LIBUSB_ERROR_OTHER = -99,

        }

        /// <summary>
        /// Sequence byte put in every request; nothing in this class assigns it, so each request
        /// carries 0.
        /// </summary>
        Byte msg_seq = 0;

        /// <summary>
        /// Endpoint addresses given to spv40_hid_read and spv40_hid_write respectively.
        /// </summary>
        Byte endpoint_in = 0;
        Byte endpoint_out = 0;

        /// <summary>
        /// Native handle used by both transfer calls; this class neither opens nor closes it.
        /// </summary>
        IntPtr spv40_handle = IntPtr.Zero;

        logs my_log;

        /// <summary>
        /// Must be called before any command, because renrelor_transmit writes to my_log before its
        /// try block, so a null log would throw out of the command instead of returning a code.
        /// </summary>
        public void renrelor_init(logs log, IntPtr handle, Byte ep_in, Byte ep_out)
        {
            my_log = log;
            spv40_handle = handle;
            endpoint_in = ep_in;
            endpoint_out = ep_out;
        }

        /// <summary>
        /// Sends one frame and waits for one complete reply frame. Returns 0 on success, -1 on a
        /// write error, -2 on a read error, -3 when no valid frame arrives before the deadline, and
        /// -4 on an exception.
        /// </summary>
        private int renrelor_transmit(message msg_send, ref message msg_recv, int timeout)
        {
            // Collects every byte fed to the parser, only so the raw reply can be logged.
            List<Byte> msg_tmp = new List<Byte>();
            Byte[] msg_b = msg_send.msg_to_array();

            my_log.write("send:" + BitConverter.ToString(msg_b).Replace("-", " ") + "\r\n");

            try
            {
                int remaining = msg_b.Length;
                int offset = 0;

                Byte[] buffer = new Byte[usb_pack_size];

                int err;
                int transferredLength = 0;
                while (remaining > 0)
                {
                    // Example: 4096 bytes of content make a 4114-byte frame (14 head + 4096 + 4
                    // CRC), sent as eight full chunks and a ninth that holds 18 bytes plus 494
                    // zeros.
                    int this_chunk_size = remaining > usb_pack_size ? usb_pack_size : remaining;

                    for (int i = 0; i < this_chunk_size; i++)
                    {
                        buffer[i] = msg_b[offset + i];
                    }
                    // Clears the tail left by the previous chunk, so the last write is padded with
                    // zeros rather than stale frame bytes.
                    for (int i = this_chunk_size; i < usb_pack_size; i++)
                    {
                        buffer[i] = 0;
                    }

                    // Each chunk has its own fixed 1000 ms write timeout; the timeout argument
                    // only bounds the wait for the reply.
                    err = spv40_hid.spv40_hid_write(spv40_handle, endpoint_out, buffer, buffer.Length, ref transferredLength, 1000);

                    if (err != (int)libusb_error.LIBUSB_SUCCESS)
                    {
                        my_log.write($"write spv40_hid write error:{err}\r\n");
                        return -1;
                    }

                    remaining -= this_chunk_size;
                    offset += this_chunk_size;
                }

                bool isRecvOk = false;

                // The deadline starts after all writes and is checked only between reads. A single
                // read may block for up to 10000 ms, so the total wait can exceed timeout.
                DateTime deadline = DateTime.Now.AddMilliseconds(timeout);
                do
                {
                    Byte[] read_buffer = new Byte[usb_pack_size];

                    transferredLength = 0;
                    // A libusb read timeout is not an error here: the loop simply reads again
                    // until the deadline.
                    err = spv40_hid.spv40_hid_read(spv40_handle, endpoint_in, read_buffer, read_buffer.Length, ref transferredLength, 10000);
                    if (err == (int)libusb_error.LIBUSB_SUCCESS)
                    {
                        // All 512 bytes go to the parser regardless of transferredLength. Zero
                        // padding after a frame is skipped by the magic search, and bytes after
                        // the completing byte are discarded.
                        for (int c = 0; c < usb_pack_size; c++)
                        {
                            Byte value = read_buffer[c];

                            msg_tmp.Add(value);
                            // msg_recv keeps its parser state across packets, so a frame split
                            // over several reads is still assembled; on success the caller reads
                            // the decoded frame from this same object.
                            if (msg_recv.msg_recv_handler(value))
                            {
                                isRecvOk = true;
                                break;
                            }
                        }
                    }
                    else if (err == (int)libusb_error.LIBUSB_ERROR_TIMEOUT)
                    {
                    }
                    else
                    {
                        my_log.write($"read spv40_hid read error:{err}\r\n");
                        return -2;
                    }

                } while (DateTime.Now < deadline && isRecvOk == false);

                my_log.write("recv:" + BitConverter.ToString(msg_tmp.ToArray()).Replace("-", " ") + "\r\n");

                if (isRecvOk == false)
                {
                    my_log.write($"renrelor_transmit timeout!\r\n");
                    return -3;
                }
            }
            catch (Exception err)
            {
                my_log.write("renrelor_transmit err:" + err.Message + "\r\n");
                return -4;
            }

            return 0;
        }

        /// <summary>
        /// Sends an empty request with flag 1 and waits 500 ms. On success spv_info receives the
        /// reply content; on any failure it stays empty.
        /// </summary>
        public int renrelor_cmd_handshake(out Byte[] spv_info)
        {
            spv_info = new Byte[0];

            const ushort cmd = message.MSG_CMD_HANDSHAKE | message.msg_cmd_type_req;

            message msg_send = new message();
            message msg_recv = new message();

            Byte[] content = new Byte[0];
            Byte flag = 0x1;

            msg_send.msg_create(cmd, msg_seq, flag, content);

            int ret = renrelor_transmit(msg_send, ref msg_recv, 500);
            if (ret != 0)
            {
                return -1;
            }
            else
            {
                if (msg_recv.msg_head.cmd != (message.MSG_CMD_HANDSHAKE | message.msg_cmd_type_rsp))
                {
                    my_log.write("handshake ack cmd error!\r\n");
                    return -1;
                }
                // Copies exactly length bytes, so a reply without a body yields an empty array.
                spv_info = msg_recv.msg_body.content.Take(msg_recv.msg_head.length).ToArray();
            }

            return 0;
        }

        /// <summary>
        /// The body is 16 bytes: addr, data_len and data_slice as 4 bytes each in BitConverter's
        /// host byte order, then 4 zero bytes.
        /// </summary>
        public int renrelor_cmd_set_flash_write_area(uint addr, int data_len, int data_slice)
        {
            const ushort cmd = message.MSG_CMD_SET_FLASH_WRITE_AREA | message.msg_cmd_type_req;

            message msg_send = new message();
            message msg_recv = new message();

            List<Byte> content = new List<Byte>();
            content.AddRange(BitConverter.GetBytes(addr));
            content.AddRange(BitConverter.GetBytes(data_len));
            content.AddRange(BitConverter.GetBytes(data_slice));
            content.AddRange(new Byte[4]);
            Byte flag = 0x0;

            msg_send.msg_create(cmd, msg_seq, flag, content.ToArray());

            // The wait grows by 100 ms per whole 4096 bytes on top of 500 ms and is capped at
            // 30000 ms. For example, 1048576 bytes give 256 * 100 + 500 = 26100 ms, 4095 bytes
            // give 500 ms, and 2097152 bytes give 51700 ms, which is cut to 30000.
            int timeout = (data_len / 4096 * 100) + 500;
            timeout = timeout < 30000 ? timeout : 30000;

            int ret = renrelor_transmit(msg_send, ref msg_recv, timeout);
            if (ret != 0)
            {
                return -1;
            }
            else
            {
                if (msg_recv.msg_head.cmd != (message.MSG_CMD_SET_FLASH_WRITE_AREA | message.msg_cmd_type_rsp))
                {
                    my_log.write("renrelor_cmd_set_flash_write_area ack cmd error!\r\n");
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// datas becomes the whole body, so it must be at most 65535 bytes. Success needs both the
        /// matching reply cmd and a first content byte of 0.
        /// </summary>
        public int renrelor_cmd_write_flash_data(Byte[] datas)
        {
            const ushort cmd = message.MSG_CMD_WRITE_FLASH_DATA | message.msg_cmd_type_req;

            message msg_send = new message();
            message msg_recv = new message();

            msg_send.msg_create(cmd, msg_seq, 0x0, datas);

            int ret = renrelor_transmit(msg_send, ref msg_recv, 1000);
            if (ret != 0)
            {
                return -1;
            }
            else
            {
                if (msg_recv.msg_head.cmd != (message.MSG_CMD_WRITE_FLASH_DATA | message.msg_cmd_type_rsp))
                {
                    my_log.write("renrelor_cmd_write_flash_data ack cmd error!\r\n");
                    return -1;
                }
                // The first reply byte is a status; any non-zero value is logged and fails the
                // call.
                if (msg_recv.msg_body.content[0] != 0)
                {
                    my_log.write($"renrelor_cmd_write_flash_data ack status error:{msg_recv.msg_body.content[0]}!\r\n");
                    return -1;
                }

            }
            return 0;
        }

        /// <summary>
        /// Same 16-byte body layout as the write-area command, but with a fixed 1000 ms wait.
        /// </summary>
        public int renrelor_cmd_set_flash_read_area(uint addr, int data_len, int data_slice)
        {
            const ushort cmd = message.MSG_CMD_SET_FLASH_READ_AREA | message.msg_cmd_type_req;

            message msg_send = new message();
            message msg_recv = new message();

            List<Byte> content = new List<Byte>();
            content.AddRange(BitConverter.GetBytes(addr));
            content.AddRange(BitConverter.GetBytes(data_len));
            content.AddRange(BitConverter.GetBytes(data_slice));
            content.AddRange(new Byte[4]);
            Byte flag = 0x0;

            msg_send.msg_create(cmd, msg_seq, flag, content.ToArray());

            int ret = renrelor_transmit(msg_send, ref msg_recv, 1000);
            if (ret != 0)
            {
                return -1;
            }
            else
            {
                if (msg_recv.msg_head.cmd != (message.MSG_CMD_SET_FLASH_READ_AREA | message.msg_cmd_type_rsp))
                {
                    my_log.write("renrelor_cmd_set_flash_read_area ack cmd error!\r\n");
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Sends an empty request. datas receives exactly length bytes of the reply body, and stays
        /// empty on any failure.
        /// </summary>
        public int renrelor_cmd_read_flash_data(out Byte[] datas)
        {
            datas = new Byte[0];

            const ushort cmd = message.MSG_CMD_READ_FLASH_DATA | message.msg_cmd_type_req;

            message msg_send = new message();
            message msg_recv = new message();

            msg_send.msg_create(cmd, msg_seq, 0x0, new Byte[0]);

            int ret = renrelor_transmit(msg_send, ref msg_recv, 1000);
            if (ret != 0)
            {
                return -1;
            }
            else
            {
                if (msg_recv.msg_head.cmd != (message.MSG_CMD_READ_FLASH_DATA | message.msg_cmd_type_rsp))
                {
                    my_log.write("renrelor_cmd_read_flash_data ack cmd error!\r\n");
                    return -1;
                }

                datas = new Byte[msg_recv.msg_head.length];
                msg_recv.msg_body.content.Take(msg_recv.msg_head.length).ToArray().CopyTo(datas, 0);
            }
            return 0;
        }

        /// <summary>
        /// Empty request; success means only that a reply with the matching cmd arrived.
        /// </summary>
        public int renrelor_cmd_end_and_reboot()
        {
            const ushort cmd = message.MSG_CMD_END_AND_REBOOT | message.msg_cmd_type_req;

            message msg_send = new message();
            message msg_recv = new message();

            msg_send.msg_create(cmd, msg_seq, 0x0, new Byte[0]);

            int ret = renrelor_transmit(msg_send, ref msg_recv, 1000);
            if (ret != 0)
            {
                return -1;
            }
            else
            {
                if (msg_recv.msg_head.cmd != (message.MSG_CMD_END_AND_REBOOT | message.msg_cmd_type_rsp))
                {
                    my_log.write("renrelor_cmd_end_and_reboot ack cmd error!\r\n");
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// id is the first 4 reply bytes read as a uint in host byte order, and stays 0 on failure.
        /// </summary>
        public int renrelor_cmd_read_flash_id(out uint id)
        {
            id = 0;

            const ushort cmd = message.MSG_CMD_READ_FLASH_ID | message.msg_cmd_type_req;

            message msg_send = new message();
            message msg_recv = new message();

            msg_send.msg_create(cmd, msg_seq, 0x0, new Byte[0]);

            int ret = renrelor_transmit(msg_send, ref msg_recv, 1000);
            if (ret != 0)
            {
                return -1;
            }
            else
            {
                if (msg_recv.msg_head.cmd != (message.MSG_CMD_READ_FLASH_ID | message.msg_cmd_type_rsp))
                {
                    my_log.write("renrelor_cmd_read_flash_id ack cmd error!\r\n");
                    return -1;
                }

                id = BitConverter.ToUInt32(msg_recv.msg_body.content, 0);
            }
            return 0;
        }

        /// <summary>
        /// sr is decoded from the reply the same way as the flash id, and stays 0 on failure.
        /// </summary>
        public int renrelor_cmd_read_flash_sr(out uint sr)
        {
            sr = 0;

            const ushort cmd = message.MSG_CMD_READ_FLASH_SR | message.msg_cmd_type_req;

            message msg_send = new message();
            message msg_recv = new message();

            msg_send.msg_create(cmd, msg_seq, 0x0, new Byte[0]);

            int ret = renrelor_transmit(msg_send, ref msg_recv, 1000);
            if (ret != 0)
            {
                return -1;
            }
            else
            {
                if (msg_recv.msg_head.cmd != (message.MSG_CMD_READ_FLASH_SR | message.msg_cmd_type_rsp))
                {
                    my_log.write("renrelor_cmd_read_flash_sr ack cmd error!\r\n");
                    return -1;
                }

                sr = BitConverter.ToUInt32(msg_recv.msg_body.content, 0);
            }
            return 0;
        }

        /// <summary>
        /// The value travels as a 4-byte body in host byte order, and only the reply cmd is
        /// checked.
        /// </summary>
        public int renrelor_cmd_write_flash_sr(uint sr)
        {
            const ushort cmd = message.MSG_CMD_WRITE_FLASH_SR | message.msg_cmd_type_req;

            message msg_send = new message();
            message msg_recv = new message();

            msg_send.msg_create(cmd, msg_seq, 0x0, BitConverter.GetBytes(sr));

            int ret = renrelor_transmit(msg_send, ref msg_recv, 1000);
            if (ret != 0)
            {
                return -1;
            }
            else
            {
                if (msg_recv.msg_head.cmd != (message.MSG_CMD_WRITE_FLASH_SR | message.msg_cmd_type_rsp))
                {
                    my_log.write("renrelor_cmd_write_flash_sr ack cmd error!\r\n");
                    return -1;
                }

            }
            return 0;
        }

        /// <summary>
        /// Same 16-byte body as the flash area commands, with a fixed 1000 ms wait whatever
        /// data_len is.
        /// </summary>
        public int renrelor_cmd_set_ram_write_area(uint addr, int data_len, int data_slice)
        {
            const ushort cmd = message.MSG_CMD_SET_RAM_WRITE_AREA | message.msg_cmd_type_req;

            message msg_send = new message();
            message msg_recv = new message();

            List<Byte> content = new List<Byte>();
            content.AddRange(BitConverter.GetBytes(addr));
            content.AddRange(BitConverter.GetBytes(data_len));
            content.AddRange(BitConverter.GetBytes(data_slice));
            content.AddRange(new Byte[4]);
            Byte flag = 0x0;

            msg_send.msg_create(cmd, msg_seq, flag, content.ToArray());

            int ret = renrelor_transmit(msg_send, ref msg_recv, 1000);
            if (ret != 0)
            {
                return -1;
            }
            else
            {
                if (msg_recv.msg_head.cmd != (message.MSG_CMD_SET_RAM_WRITE_AREA | message.msg_cmd_type_rsp))
                {
                    my_log.write("renrelor_cmd_set_ram_write_area ack cmd error!\r\n");
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Unlike the flash write, no status byte is checked: a reply with the matching cmd is
        /// enough.
        /// </summary>
        public int renrelor_cmd_write_ram_data(Byte[] datas)
        {
            const ushort cmd = message.MSG_CMD_WRITE_RAM_DATA | message.msg_cmd_type_req;

            message msg_send = new message();
            message msg_recv = new message();

            msg_send.msg_create(cmd, msg_seq, 0x0, datas);

            int ret = renrelor_transmit(msg_send, ref msg_recv, 1000);
            if (ret != 0)
            {
                return -1;
            }
            else
            {
                if (msg_recv.msg_head.cmd != (message.MSG_CMD_WRITE_RAM_DATA | message.msg_cmd_type_rsp))
                {
                    my_log.write("renrelor_cmd_write_ram_data ack cmd error!\r\n");
                    return -1;
                }

            }
            return 0;
        }

        /// <summary>
        /// Same body layout and fixed wait as the RAM write-area command.
        /// </summary>
        public int renrelor_cmd_set_ram_read_area(uint addr, int data_len, int data_slice)
        {
            const ushort cmd = message.MSG_CMD_SET_RAM_READ_AREA | message.msg_cmd_type_req;

            message msg_send = new message();
            message msg_recv = new message();

            List<Byte> content = new List<Byte>();
            content.AddRange(BitConverter.GetBytes(addr));
            content.AddRange(BitConverter.GetBytes(data_len));
            content.AddRange(BitConverter.GetBytes(data_slice));
            content.AddRange(new Byte[4]);
            Byte flag = 0x0;

            msg_send.msg_create(cmd, msg_seq, flag, content.ToArray());

            int ret = renrelor_transmit(msg_send, ref msg_recv, 1000);
            if (ret != 0)
            {
                return -1;
            }
            else
            {
                if (msg_recv.msg_head.cmd != (message.MSG_CMD_SET_RAM_READ_AREA | message.msg_cmd_type_rsp))
                {
                    my_log.write("renrelor_cmd_set_ram_read_area ack cmd error!\r\n");
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the reply body trimmed to length, as the flash read does, and stays empty on any
        /// failure.
        /// </summary>
        public int renrelor_cmd_read_ram_data(out Byte[] datas)
        {
            datas = new Byte[0];

            const ushort cmd = message.MSG_CMD_READ_RAM_DATA | message.msg_cmd_type_req;

            message msg_send = new message();
            message msg_recv = new message();

            msg_send.msg_create(cmd, msg_seq, 0x0, new Byte[0]);

            int ret = renrelor_transmit(msg_send, ref msg_recv, 1000);
            if (ret != 0)
            {
                return -1;
            }
            else
            {
                if (msg_recv.msg_head.cmd != (message.MSG_CMD_READ_RAM_DATA | message.msg_cmd_type_rsp))
                {
                    my_log.write("renrelor_cmd_read_ram_data ack cmd error!\r\n");
                    return -1;
                }

                datas = new Byte[msg_recv.msg_head.length];
                msg_recv.msg_body.content.Take(msg_recv.msg_head.length).ToArray().CopyTo(datas, 0);
            }
            return 0;
        }

        /// <summary>
        /// The jump address is the whole 4-byte body, in host byte order.
        /// </summary>
        public int renrelor_cmd_ram_jump(uint addr)
        {
            const ushort cmd = message.MSG_CMD_RAM_JUMP | message.msg_cmd_type_req;

            message msg_send = new message();
            message msg_recv = new message();

            msg_send.msg_create(cmd, msg_seq, 0x0, BitConverter.GetBytes(addr));

            int ret = renrelor_transmit(msg_send, ref msg_recv, 1000);
            if (ret != 0)
            {
                return -1;
            }
            else
            {
                if (msg_recv.msg_head.cmd != (message.MSG_CMD_RAM_JUMP | message.msg_cmd_type_rsp))
                {
                    my_log.write("renrelor_cmd_ram_jump ack cmd error!\r\n");
                    return -1;
                }

            }
            return 0;
        }

        /// <summary>
        /// The body is the pins bytes followed directly by the mfps bytes, with no length or
        /// separator between them.
        /// </summary>
        public int renrelor_cmd_switch_flash(Byte[] pins ,Byte[] mfps)
        {
            const ushort cmd = message.MSG_CMD_SWITCH_FLASH | message.msg_cmd_type_req;

            message msg_send = new message();
            message msg_recv = new message();

            msg_send.msg_create(cmd, msg_seq, 0x0, pins.Concat(mfps).ToArray());

            int ret = renrelor_transmit(msg_send, ref msg_recv, 1000);
            if (ret != 0)
            {
                return -1;
            }
            else
            {
                if (msg_recv.msg_head.cmd != (message.MSG_CMD_SWITCH_FLASH | message.msg_cmd_type_rsp))
                {
                    my_log.write("renrelor_cmd_switch_flash ack cmd error!\r\n");
                    return -1;
                }

            }
            return 0;
        }

    }
}
