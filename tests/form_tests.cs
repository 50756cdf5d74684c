/*
 * Drives main_form and encrypt_form through their controls. A WinForms timer closes any modal
 * window a click opens and reads its text, while a polling loop pumps messages until a device job
 * re-enables its button. The constructor deletes the shared settings file so each test starts from
 * defaults unless it writes its own. The tests cover flash and RAM downloads with read-back, input
 * errors, settings persistence, and the encrypt window.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using Xunit;

namespace spv40_renrelor.tests
{
    /// <summary>
    /// Drives the windows under Xvfb as a user would: controls found by name, buttons clicked, the
    /// device jobs run on the window's own thread against stubs/renrelor_hid.c.
    /// </summary>
    public class form_tests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string config_file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "renrelor_config.dat");

        public form_tests()
        {
            Directory.CreateDirectory(dir);
            // The settings file is shared with main_form and lives next to the test binaries, so
            // removing it isolates each test from earlier runs.
            File.Delete(config_file);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        static T find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        // Mono's message box keeps its text in msgbox_text.
        static string message_text(Form open)
        {
            // Forms without this field give null through the ?. operator, so the main window
            // itself is never mistaken for a message box.
            return (string)open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(open);
        }

        // Clicks a button and closes the modal window it opens, giving back what read finds in it;
        // null when none opens.
        static string click(Form form, string button, Func<Form, string> read = null)
        {
            string found = null;
            // This is a WinForms timer, so it ticks inside the modal loop that PerformClick enters
            // while a dialog is open. When no dialog opens, PerformClick returns at once and the
            // timer is disposed before any tick, so null comes back.
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                {
                    string text = (read ?? message_text)(open);
                    if (text != null)
                    {
                        found = text;
                        open.Close();
                    }
                }
            };
            timer.Start();
            find<Button>(form, button).PerformClick();
            timer.Dispose();
            return found;
        }

        // Clicks a device job's button, then pumps messages until the job thread enables it again.
        static void run_job(Form form, string button)
        {
            // Device jobs start a thread and return, so no dialog may appear.
            Assert.Null(click(form, button));
            DateTime deadline = DateTime.Now.AddSeconds(120);
            while (!find<Button>(form, button).Enabled && DateTime.Now < deadline)
            {
                // The job thread re-enables the buttons and appends log lines through Invoke,
                // which waits for this thread to process messages; without pumping, the job would
                // block.
                Application.DoEvents();
                System.Threading.Thread.Sleep(5);
            }
            // The default language is Chinese. The leading line break requires an earlier log
            // line, such as the handshake report, before the final "Done" line.
            Assert.EndsWith("\r\n完成\r\n", find<TextBox>(form, "txb_log").Text);
        }

        string write_firmware(string name, int length)
        {
            Byte[] data = new Byte[length];
            // Seeding with the length makes the content repeatable for a given size.
            new Random(length).NextBytes(data);
            File.WriteAllBytes(Path.Combine(dir, name), data);
            return Path.Combine(dir, name);
        }

        void set_read(Form form, string addr, int length, string file)
        {
            find<TextBox>(form, "txb_read_addr").Text = addr;
            find<TextBox>(form, "txb_read_length").Text = length.ToString();
            find<TextBox>(form, "txb_read_file").Text = file;
        }

        [Fact]
        public void flash_download_reads_back_equal_and_cleans_the_rest_of_the_flash()
        {
            string firmware = write_firmware("flash.bin", 5000);
            string read_file = Path.Combine(dir, "read.bin");
            main_form form = new main_form(new[] { firmware });
            form.Show();
            find<CheckBox>(form, "chk_update_cpu_only").Checked = false;
            find<CheckBox>(form, "chk_integrity_check").Checked = true;
            find<CheckBox>(form, "chk_clean_user_data").Checked = true;

            run_job(form, "btn_download");
            // Reads 1000 bytes beyond the 5000-byte firmware, so the check below covers the area
            // that clean-user-data filled with 0xFF.
            set_read(form, "0", 6000, read_file);
            run_job(form, "btn_read");
            form.Close();

            Byte[] back = File.ReadAllBytes(read_file);
            Assert.Equal(File.ReadAllBytes(firmware), back.Take(5000));
            Assert.All(back.Skip(5000), value => Assert.Equal(0xFF, value));
        }

        [Fact]
        public void cpu_only_download_reads_back_from_ram_and_tops_the_history()
        {
            string firmware = write_firmware("ram.bin", 3000);
            string read_file = Path.Combine(dir, "read.bin");
            renrelor_config config = new renrelor_config();
            config.file_name_history[0] = "older.bin";
            // The firmware sits second in the history, so a successful download must move it to
            // the front ahead of "older.bin".
            config.file_name_history[1] = firmware;
            using (FileStream stream = File.Create(config_file))
            {
                new BinaryFormatter().Serialize(stream, config);
            }
            main_form form = new main_form(new[] { firmware });
            form.Show();
            // A default config means update-CPU-only is on, so this takes the RAM path. The filter
            // driver box makes connect walk the device list.
            find<CheckBox>(form, "chk_filter_driver").Checked = true;

            run_job(form, "btn_download");
            // Same address as cpu_ram_addr in main_form, where the RAM download was written.
            set_read(form, "0x48000000", 3000, read_file);
            run_job(form, "btn_read");
            form.Close();

            Assert.Equal(File.ReadAllBytes(firmware), File.ReadAllBytes(read_file));
            // Never shown; the constructor alone fills the history list and picks entry 0 when no
            // arguments are given.
            form = new main_form(new string[0]);
            Assert.Equal(new object[] { firmware, "older.bin" }, find<ComboBox>(form, "cmb_file").Items.Cast<object>());
            Assert.Equal(firmware, find<ComboBox>(form, "cmb_file").Text);
            form.Dispose();
        }

        [Fact]
        public void input_mistakes_are_caught_before_any_device_work()
        {
            main_form form = new main_form(new string[0]);
            form.Show();
            // Relies on the default config giving an empty first history entry, so cmb_file starts
            // empty.
            Assert.Equal("请选择固件！", click(form, "btn_download"));
            find<ComboBox>(form, "cmb_file").Text = Path.Combine(dir, "none.bin");
            Assert.Equal("找不到固件！", click(form, "btn_download"));

            // These cases follow the field order in the window, each with only one field wrong, so
            // whichever error controls_to_config reports is that field's own.
            set_read(form, "0x48000000", 16, "");
            Assert.Equal("请选择保存文件！", click(form, "btn_read"));
            set_read(form, "0x48000000", 0, Path.Combine(dir, "read.bin"));
            Assert.Equal("读取长度必须大于0！", click(form, "btn_read"));
            set_read(form, "0x4800000G", 16, Path.Combine(dir, "read.bin"));
            Assert.Equal("地址格式错误！", click(form, "btn_read"));

            // An empty log proves no device job ever started.
            Assert.Equal(string.Empty, find<TextBox>(form, "txb_log").Text);
            form.Close();
        }

        [Fact]
        public void settings_survive_a_restart_and_a_damaged_file_gives_the_defaults()
        {
            // Content that cannot be deserialized sends the constructor to its default config.
            File.WriteAllText(config_file, "damaged");
            main_form form = new main_form(new string[0]);
            form.Show();
            Assert.True(find<CheckBox>(form, "chk_update_cpu_only").Checked);
            Assert.Equal("下载", find<Button>(form, "btn_download").Text);

            find<CheckBox>(form, "chk_update_cpu_only").Checked = false;
            find<CheckBox>(form, "chk_integrity_check").Checked = true;
            // The address is read as hex without a prefix, so "1000" is stored as 0x1000 and shown
            // as "0x00001000" after the restart.
            set_read(form, "1000", 256, "out.bin");
            // Index 1 sets flag 0, which is English. The change is saved when the window closes
            // and applied by the next constructor through the same event.
            find<ComboBox>(form, "cmb_language").SelectedIndex = 1;
            Assert.Equal("Download", find<Button>(form, "btn_download").Text);
            form.Close();

            form = new main_form(new string[0]);
            Assert.False(find<CheckBox>(form, "chk_update_cpu_only").Checked);
            Assert.True(find<CheckBox>(form, "chk_integrity_check").Checked);
            Assert.Equal("0x00001000", find<TextBox>(form, "txb_read_addr").Text);
            Assert.Equal("256", find<TextBox>(form, "txb_read_length").Text);
            Assert.Equal("out.bin", find<TextBox>(form, "txb_read_file").Text);
            Assert.Equal("Download", find<Button>(form, "btn_download").Text);
            form.Dispose();
        }

        [Fact]
        public void encrypt_gets_the_chosen_firmware_and_refuses_an_empty_seed_and_an_unknown_firmware()
        {
            string firmware = write_firmware("plain.bin", 0x1000);
            main_form main = new main_form(new[] { firmware });
            main.Show();
            // Only an encrypt_form gives a non-null reading, so the main window in OpenForms is
            // skipped.
            Assert.Equal(firmware, click(main, "btn_encrypt", open => open is encrypt_form ? find<TextBox>(open, "txb_input_file").Text : null));
            main.Close();

            encrypt_form form = new encrypt_form { Tag = firmware };
            form.Show();
            Assert.Equal("请填写秘钥！", click(form, "btn_encrypt"));
            find<TextBox>(form, "txb_seed").Text = "0x1234";
            Assert.Equal("无法识别的固件！", click(form, "btn_encrypt"));
            form.Close();
        }

        [Fact]
        public void encrypt_transforms_a_known_block()
        {
            Byte[] block = new Byte[32];
            block[3] = 0x82; // bits 1 and 7 of byte 3
            object[] args = { block, 0x100 };
            // Invoke sees the changes to the array through args[0], whether the method changes it
            // in place or assigns it through a ref parameter.
            typeof(encrypt_form).GetMethod("do_encrypt", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new encrypt_form(), args);

            Byte[] chained = { 0x08, 0x01, 0, 0 };
            // Four bytes, then six four-byte words, then four more make 32, matching the block
            // length.
            Byte[] expected = new Byte[] { 0x00, 0x01, 0, 0 }
                .Concat(Enumerable.Repeat(chained, 6).SelectMany(word => word))
                .Concat(new Byte[] { 0x00, 0x01, 0, 0 }).ToArray();
            Assert.Equal(expected, (Byte[])args[0]);
        }
    }
}
