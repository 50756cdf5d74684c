/*
 * Tests the protocol layer: the CRC-32 routine against the standard check value, the frame parser
 * in message against whole and damaged frames, and the flash API against a connected device.
 * Frames are built with msg_create, turned into bytes by msg_to_array, and fed one byte per call
 * to msg_recv_handler, which is expected to return true on the byte that completes a valid frame.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace spv40_renrelor.tests
{
    public class protocol_tests
    {
        [Fact]
        public void crc32_gives_the_standard_check_value()
        {
            Assert.Equal(0xCBF43926u, crc32.crc_calcu(System.Text.Encoding.ASCII.GetBytes("123456789")));
        }

        [Fact]
        public void frames_from_msg_create_parse_back_whole_one_after_another()
        {
            message first = new message();
            first.msg_create(0x0223, 0, 0, new Byte[] { 0xF0, 0x0F });
            message sent = new message();
            sent.msg_create(0x0121, 7, 1, new Byte[] { 1, 2, 3, 0x42, 0x55 });
            message parser = new message();

            // One parser takes both frames back to back and gives one result per byte.
            bool[] got = first.msg_to_array().Concat(sent.msg_to_array()).Select(parser.msg_recv_handler).ToArray();

            // The first true must fall on the last byte of the first frame and the only other true
            // on the final byte. This shows the parser starts over after each frame and ends up
            // holding the second frame's head and body.
            Assert.Equal(first.msg_to_array().Length - 1, Array.IndexOf(got, true));
            Assert.Equal(got.Length - 1, Array.LastIndexOf(got, true));
            Assert.Equal(2, got.Count(value => value));
            Assert.Equal(0x0121, parser.msg_head.cmd);
            Assert.Equal(7, parser.msg_head.seq);
            Assert.Equal(1, parser.msg_head.flag);
            Assert.Equal(new Byte[] { 1, 2, 3, 0x42, 0x55 }, parser.msg_body.content);
        }

        [Theory]
        [InlineData(4)]  // cmd, covered by the head CRC
        [InlineData(15)] // content, covered by the content CRC
        public void frame_with_a_damaged_byte_is_refused(int index)
        {
            message sent = new message();
            sent.msg_create(0x0121, 0, 0, new Byte[] { 1, 2, 3, 4 });
            Byte[] frame = sent.msg_to_array();
            // XOR with 0xFF flips every bit of the chosen byte, so the CRC over that byte no
            // longer matches.
            frame[index] ^= 0xFF;
            message parser = new message();

            Assert.DoesNotContain(true, frame.Select(parser.msg_recv_handler));
        }

        [Fact]
        public void flash_write_is_refused_while_the_status_register_protects_the_flash()
        {
            IntPtr handle = IntPtr.Zero;
            // This test needs the device attached, and 0 means the handle was opened.
            Assert.Equal(0, spv40_hid.spv40_usb_open_with_pid_vid(ref handle, 0x5053, 0x4056));
            renrelor_api api = new renrelor_api();
            api.renrelor_init(new logs(Path.GetTempFileName()), handle, 0x81, 0x01);

            Assert.Equal(0, api.renrelor_cmd_write_flash_sr(0x1C));
            Assert.Equal(0, api.renrelor_cmd_set_flash_write_area(0, 4, 1024));
            // With the status register set to 0x1C, the data write must fail with -1 even though
            // setting the write area succeeded.
            Assert.Equal(-1, api.renrelor_cmd_write_flash_data(new Byte[] { 1, 2, 3, 4 }));
            spv40_hid.spv40_usb_close(handle);
        }
    }
}
