/*
 * Runs a window that writes firmware to a device over USB and reads device memory back into a
 * file. Button handlers copy the controls into the shared config object and check the input. Each
 * device job then runs on a background thread through run_device_job, which initialises USB,
 * connects, handshakes, runs the job and always closes the device. Progress goes to both the log
 * box and the log file. The config is loaded in the constructor and saved when the window closes,
 * so any value left in the controls at closing time persists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace spv40_renrelor
{
    public class main_form : Form
    {
        // 板卡常量
        const UInt16 spv40_vid = 0x5053;
        const UInt16 spv40_pid = 0x4056;
        const Byte spv40_ep_in = 0x81;
        const Byte spv40_ep_out = 0x01;
        const int spv40_interface = 0;
        // renrelor_transmit 的注释所说的帧大小
        const int data_slice = 1024;
        /// <summary>
        /// Load and jump address for the update-CPU-only path, used both for writing the firmware
        /// into RAM and for the final jump command.
        /// </summary>
        const uint cpu_ram_addr = 0x48000000;

        /// <summary>
        /// Kept next to the executable, so every run from the same folder shares one settings file.
        /// </summary>
        readonly string config_file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "renrelor_config.dat");
        renrelor_config config;
        logs my_log = new logs(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "renrelor.log"));

        public main_form(string[] args)
        {
            InitializeComponent();

            // 读取配置，文件缺失或损坏时用默认值
            try
            {
                using (FileStream stream = File.OpenRead(config_file))
                {
                    config = (renrelor_config)new BinaryFormatter().Deserialize(stream);
                }
            }
            catch (Exception)
            {
                config = new renrelor_config();
            }

            fill_history();
            // A command-line path takes priority over the most recent history entry.
            cmb_file.Text = args.Length > 0 ? args[0] : config.file_name_history[0];
            chk_update_cpu_only.Checked = config.update_cpu_only;
            chk_filter_driver.Checked = config.flag_filter_driver;
            chk_integrity_check.Checked = config.flag_integrity_check;
            chk_clean_user_data.Checked = config.flag_clean_user_data;
            txb_read_addr.Text = "0x" + config.read_addr.ToString("X8");
            txb_read_length.Text = config.read_length.ToString();
            txb_read_file.Text = config.read_data_file;
            // Setting SelectedIndex here fires cmb_language_SelectedIndexChanged, which is the
            // only caller of set_language, so the control texts are filled in this way at startup.
            // Flag 1 maps to index 0, the Chinese entry.
            cmb_language.SelectedIndex = config.language_flag == 1 ? 0 : 1;
        }

        // language_flag 1 = 中文, 0 = English
        string tr(string cn, string en)
        {
            return config.language_flag == 1 ? cn : en;
        }

        void set_language()
        {
            Text = tr("SPV40 下载工具", "SPV40 download tool");
            lbl_file.Text = tr("固件", "Firmware");
            btn_load_bin.Text = tr("载入", "Load");
            btn_encrypt.Text = tr("加密", "Encrypt");
            chk_update_cpu_only.Text = tr("仅更新CPU", "Update CPU only");
            chk_filter_driver.Text = tr("过滤驱动", "Filter driver");
            chk_integrity_check.Text = tr("完整性校验", "Integrity check");
            chk_clean_user_data.Text = tr("清除用户数据", "Clean user data");
            btn_download.Text = tr("下载", "Download");
            lbl_read_addr.Text = tr("地址(HEX)", "Address (hex)");
            lbl_read_length.Text = tr("长度", "Length");
            lbl_read_file.Text = tr("保存到", "Save to");
            btn_read.Text = tr("读取", "Read");
            lbl_language.Text = tr("语言", "Language");
        }

        void fill_history()
        {
            cmb_file.Items.Clear();
            // Empty slots in the fixed-size history array are not shown.
            cmb_file.Items.AddRange(config.file_name_history.Where(name => name != string.Empty).ToArray());
        }

        // 选中的固件移到历史记录首位，保持10项，空项在后
        void add_history(string file_name)
        {
            // Removing file_name before inserting it keeps entries unique. For example,
            // ["a","b","c",""...] with "c" chosen becomes ["c","a","b",""...], and the array keeps
            // its length.
            List<string> history = config.file_name_history.Where(name => name != file_name && name != string.Empty).ToList();
            history.Insert(0, file_name);
            for (int i = 0; i < config.file_name_history.Length; i++)
            {
                config.file_name_history[i] = i < history.Count ? history[i] : string.Empty;
            }
            fill_history();
            // fill_history clears the items and can clear the text with them, so the chosen name
            // is written back afterwards.
            cmb_file.Text = file_name;
        }

        // 控件值写回配置；返回读取参数的第一个错误提示，无误时返回null
        string controls_to_config()
        {
            config.update_cpu_only = chk_update_cpu_only.Checked;
            config.flag_filter_driver = chk_filter_driver.Checked;
            config.flag_integrity_check = chk_integrity_check.Checked;
            config.flag_clean_user_data = chk_clean_user_data.Checked;

            // 倒序检查，最后赋值的即第一个错误
            string error = null;
            // The save path is stored even when it is empty. Length and address below are stored
            // only when valid, so a bad field keeps its previous config value.
            config.read_data_file = txb_read_file.Text;
            if (config.read_data_file == string.Empty)
            {
                error = tr("请选择保存文件！", "Please choose a file to save to!");
            }
            int length;
            if (int.TryParse(txb_read_length.Text, out length) && length > 0)
            {
                config.read_length = length;
            }
            else
            {
                error = tr("读取长度必须大于0！", "The read length must be above 0!");
            }
            // 去除可能的0x
            string addr_text = txb_read_addr.Text.ToLower();
            if (addr_text.StartsWith("0x"))
            {
                addr_text = addr_text.Remove(0, 2);
            }
            uint addr;
            if (uint.TryParse(addr_text, NumberStyles.HexNumber, null, out addr))
            {
                config.read_addr = addr;
            }
            else
            {
                error = tr("地址格式错误！", "Bad address!");
            }
            return error;
        }

        void show_error(string text)
        {
            MessageBox.Show(text, tr("错误", "Error"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        // 窗口和日志文件各记一行，作业线程经Invoke写入窗口
        void report(string line)
        {
            // The file write happens on the calling thread. Invoke then blocks a job thread until
            // the UI thread has appended the line.
            my_log.write(line + "\r\n");
            Action append = () => txb_log.AppendText(line + "\r\n");
            if (InvokeRequired)
            {
                Invoke(append);
            }
            else
            {
                append();
            }
        }

        void set_buttons(bool enabled)
        {
            // Only direct children of the form are visited, which covers every button here,
            // including the file-dialog and encrypt buttons.
            foreach (Control control in Controls)
            {
                if (control is Button)
                {
                    control.Enabled = enabled;
                }
            }
        }

        // 设备作业在后台线程运行，期间按钮禁用
        void start_job(Action job)
        {
            set_buttons(false);
            // The thread re-enables the buttons through Invoke after the job. run_device_job
            // catches its own exceptions, so this step is reached when a device job fails too.
            Thread thread = new Thread(() =>
            {
                job();
                Invoke((Action)(() => set_buttons(true)));
            });
            // A background thread does not keep the process alive after the window closes.
            thread.IsBackground = true;
            thread.Start();
        }

        // 命令失败时以步骤名结束作业
        static void check(int ret, string step)
        {
            if (ret != 0)
            {
                // The exception is caught in run_device_job, which logs it as "failed: step
                // (code)".
                throw new Exception(step + " (" + ret + ")");
            }
        }

        // 打开并声明设备：过滤驱动时遍历设备列表，否则按VID/PID打开
        void connect(ref IntPtr handle)
        {
            spv40_hid.device_descriptor desc = new spv40_hid.device_descriptor();
            bool desc_read = false;
            if (config.flag_filter_driver)
            {
                IntPtr dev_list = IntPtr.Zero;
                // The device list is walked by index until a null device comes back. The first
                // entry whose descriptor matches the VID/PID is opened, and the list is released
                // after the loop whether or not anything matched.
                spv40_hid.spv40_get_device_list(ref dev_list);
                IntPtr dev;
                for (int i = 0; (dev = spv40_hid.spv40_get_device_from_list(dev_list, i)) != IntPtr.Zero; i++)
                {
                    if (spv40_hid.spv40_get_device_descriptor(dev, i, ref desc) == 0 && desc.idVendor == spv40_vid && desc.idProduct == spv40_pid)
                    {
                        desc_read = true;
                        spv40_hid.spv40_usb_open(dev, ref handle);
                        break;
                    }
                }
                spv40_hid.spv40_release_device_list(dev_list);
            }
            else
            {
                // This path never reads a descriptor, so desc_read stays false and no product name
                // is reported.
                spv40_hid.spv40_usb_open_with_pid_vid(ref handle, spv40_vid, spv40_pid);
            }

            // Both paths leave handle at zero when nothing was opened, and this is where that
            // becomes an error.
            if (handle == IntPtr.Zero)
            {
                throw new Exception(tr("找不到设备", "device not found"));
            }
            check(spv40_hid.spv40_usb_claim_interface(handle, spv40_interface), tr("声明接口", "claim interface"));
            if (desc_read)
            {
                Byte[] product = new Byte[256];
                // The returned length limits the decoded text, so unused bytes of the 256-byte
                // buffer are not printed.
                int len = spv40_hid.spv40_usb_string_descriptor_ascii(handle, desc.iProduct, product, product.Length);
                if (len > 0)
                {
                    report(tr("设备：", "Device: ") + Encoding.ASCII.GetString(product, 0, len));
                }
            }
        }

        // 连接设备、握手后执行作业；无论成败都关闭设备
        void run_device_job(Action<renrelor_api> job)
        {
            IntPtr handle = IntPtr.Zero;
            bool usb_ready = false;
            try
            {
                // Fixed order: USB init, connect, api init, handshake, then the job. A failure at
                // any step skips the rest and lands in the catch.
                check(spv40_hid.spv40_usb_init(), "spv40_usb_init");
                // Recorded so that finally deinitialises USB only if init succeeded.
                usb_ready = true;
                connect(ref handle);
                renrelor_api api = new renrelor_api();
                api.renrelor_init(my_log, handle, spv40_ep_in, spv40_ep_out);
                Byte[] spv_info;
                check(api.renrelor_cmd_handshake(out spv_info), tr("握手", "handshake"));
                report(tr("握手：", "Handshake: ") + Encoding.ASCII.GetString(spv_info));
                job(api);
                report(tr("完成", "Done"));
            }
            catch (Exception ex)
            {
                report(tr("失败：", "Failed: ") + ex.Message);
            }
            finally
            {
                // A nonzero handle means the device was opened, even if claiming the interface
                // failed afterwards, so it is released and closed either way.
                if (handle != IntPtr.Zero)
                {
                    spv40_hid.spv40_usb_release_interface(handle, spv40_interface);
                    spv40_hid.spv40_usb_close(handle);
                }
                if (usb_ready)
                {
                    spv40_hid.spv40_usb_deinit();
                }
            }
        }

        static bin_file new_bin_file(string name, uint addr, Byte[] data)
        {
            // The checksum is taken from the data to be written and compared later against a CRC
            // of what is read back.
            return new bin_file { name = name, addr = addr, size = (uint)data.Length, data = data, check_sum = crc32.crc_calcu(data) };
        }

        // 写入一个bin_file：update_cpu_only 时写CPU内存，否则写flash
        void write_bin(renrelor_api api, bin_file bin)
        {
            bool ram = config.update_cpu_only;
            // The area command announces the total size before any data is sent, and the loop must
            // then send exactly bin.size bytes.
            check(ram ? api.renrelor_cmd_set_ram_write_area(bin.addr, (int)bin.size, data_slice)
                      : api.renrelor_cmd_set_flash_write_area(bin.addr, (int)bin.size, data_slice), tr("设置写区域", "set write area"));
            for (int offset = 0; offset < bin.size; offset += data_slice)
            {
                // The last slice holds the remainder. For example, 5000 bytes go out as four
                // slices of 1024 and one of 904.
                Byte[] slice = new Byte[Math.Min(data_slice, (int)bin.size - offset)];
                Array.Copy(bin.data, offset, slice, 0, slice.Length);
                check(ram ? api.renrelor_cmd_write_ram_data(slice) : api.renrelor_cmd_write_flash_data(slice),
                      tr("写数据 0x", "write data at 0x") + (bin.addr + offset).ToString("X8"));
            }
            report(tr("已写入 ", "Written: ") + bin.name + $", {bin.size} " + tr("字节 @0x", "bytes at 0x") + bin.addr.ToString("X8"));
        }

        // 从 update_cpu_only 所指的存储读回 length 字节
        Byte[] read_data(renrelor_api api, uint addr, int length)
        {
            bool ram = config.update_cpu_only;
            check(ram ? api.renrelor_cmd_set_ram_read_area(addr, length, data_slice)
                      : api.renrelor_cmd_set_flash_read_area(addr, length, data_slice), tr("设置读区域", "set read area"));
            List<Byte> datas = new List<Byte>(length);
            // Slices are appended until at least length bytes have arrived.
            while (datas.Count < length)
            {
                Byte[] slice;
                int ret = ram ? api.renrelor_cmd_read_ram_data(out slice) : api.renrelor_cmd_read_flash_data(out slice);
                // A nonzero status or an empty slice is turned into -1, so an empty reply ends the
                // job instead of looping forever. The address in the message is addr plus the
                // bytes already received.
                check(ret != 0 || slice.Length == 0 ? -1 : 0, tr("读数据 0x", "read data at 0x") + (addr + datas.Count).ToString("X8"));
                datas.AddRange(slice);
            }
            return datas.ToArray();
        }

        void download_job(string file_name)
        {
            run_device_job(api =>
            {
                List<bin_file> bins = new List<bin_file>();
                Byte[] firmware = File.ReadAllBytes(file_name);
                if (config.update_cpu_only)
                {
                    bins.Add(new_bin_file(file_name, cpu_ram_addr, firmware));
                }
                else
                {
                    uint id, sr;
                    check(api.renrelor_cmd_read_flash_id(out id), tr("读Flash ID", "read flash id"));
                    // Takes bits 16 to 23 of the ID as a power of two. For example, if that byte
                    // is 0x14, 1 << 20 gives 1048576 bytes.
                    int flash_size = 1 << (int)((id >> 16) & 0xFF);
                    report($"Flash ID: 0x{id:X8}, {flash_size} " + tr("字节", "bytes"));
                    check(api.renrelor_cmd_read_flash_sr(out sr), tr("读状态寄存器", "read status register"));
                    // A nonzero status register is cleared to 0 before any flash write.
                    if (sr != 0)
                    {
                        // 清除写保护
                        check(api.renrelor_cmd_write_flash_sr(0), tr("清除写保护", "clear write protection"));
                    }
                    bins.Add(new_bin_file(file_name, 0, firmware));
                    if (config.flag_clean_user_data)
                    {
                        // Fills the flash from the end of the firmware up to flash_size with 0xFF
                        // bytes. For example, 5000 bytes of firmware in a 1048576-byte flash adds
                        // 1043576 bytes at address 5000.
                        bins.Add(new_bin_file(tr("用户数据", "user data"), (uint)firmware.Length, Enumerable.Repeat((Byte)0xFF, flash_size - firmware.Length).ToArray()));
                    }
                }

                // Everything is written before anything is verified, and verification reads each
                // bin back from the same store.
                foreach (bin_file bin in bins)
                {
                    write_bin(api, bin);
                }
                if (config.flag_integrity_check)
                {
                    foreach (bin_file bin in bins)
                    {
                        if (crc32.crc_calcu(read_data(api, bin.addr, (int)bin.size)) != bin.check_sum)
                        {
                            throw new Exception(tr("校验失败：", "integrity check failed: ") + bin.name);
                        }
                        report(tr("校验通过：", "Integrity check passed: ") + bin.name);
                    }
                }

                // This is reached only when every write and check succeeded, because any failed
                // check throws first.
                if (config.update_cpu_only)
                {
                    check(api.renrelor_cmd_ram_jump(cpu_ram_addr), tr("跳转", "jump"));
                }
                else
                {
                    check(api.renrelor_cmd_end_and_reboot(), tr("结束并重启", "end and reboot"));
                }
            });
        }

        void read_job()
        {
            run_device_job(api =>
            {
                // Uses the address, length and path that btn_read_Click validated on the UI thread
                // before starting the job.
                File.WriteAllBytes(config.read_data_file, read_data(api, config.read_addr, config.read_length));
                report(tr("数据保存至：", "Data saved to: ") + config.read_data_file);
            });
        }

        private void btn_load_bin_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = tr("选择固件", "Choose a firmware");
            openFileDialog.Filter = tr("bin文件", "bin files") + "|*.bin";
            if (openFileDialog.ShowDialog(this) == DialogResult.OK)
            {
                add_history(openFileDialog.FileName);
            }
        }

        private void btn_encrypt_Click(object sender, EventArgs e)
        {
            // The chosen firmware path reaches encrypt_form through Tag.
            new encrypt_form { Tag = cmb_file.Text }.ShowDialog(this);
        }

        private void btn_download_Click(object sender, EventArgs e)
        {
            // Only the check-box values are needed for a download, and the returned read-field
            // error is not consulted here.
            controls_to_config();
            string file_name = cmb_file.Text;
            if (file_name == string.Empty)
            {
                show_error(tr("请选择固件！", "Please choose a firmware!"));
                return;
            }
            if (!File.Exists(file_name))
            {
                show_error(tr("找不到固件！", "Firmware not found!"));
                return;
            }
            add_history(file_name);
            // file_name is captured now, so editing the combo box during the job has no effect on
            // it.
            start_job(() => download_job(file_name));
        }

        private void btn_select_read_file_Click(object sender, EventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Title = tr("保存数据", "Save the data");
            saveFileDialog.Filter = tr("bin文件", "bin files") + "|*.bin";
            if (saveFileDialog.ShowDialog(this) == DialogResult.OK)
            {
                txb_read_file.Text = saveFileDialog.FileName;
            }
        }

        private void btn_read_Click(object sender, EventArgs e)
        {
            string error = controls_to_config();
            if (error != null)
            {
                show_error(error);
                return;
            }
            start_job(read_job);
        }

        private void cmb_language_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Inverse of the constructor mapping: index 0 is Chinese, which is flag 1.
            config.language_flag = cmb_language.SelectedIndex == 0 ? 1 : 0;
            set_language();
        }

        // 关闭时保存配置
        private void main_form_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Copies the controls back first, so a read field that is invalid at closing time
            // keeps its previously stored value.
            controls_to_config();
            using (FileStream stream = File.Create(config_file))
            {
                new BinaryFormatter().Serialize(stream, config);
            }
        }

        #region Windows 窗体设计器生成的代码
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Most labels, buttons and check boxes get no Text here; set_language supplies it.
        /// </summary>
        private void InitializeComponent()
        {
            this.lbl_file = new System.Windows.Forms.Label();
            this.cmb_file = new System.Windows.Forms.ComboBox();
            this.btn_load_bin = new System.Windows.Forms.Button();
            this.btn_encrypt = new System.Windows.Forms.Button();
            this.chk_update_cpu_only = new System.Windows.Forms.CheckBox();
            this.chk_filter_driver = new System.Windows.Forms.CheckBox();
            this.chk_integrity_check = new System.Windows.Forms.CheckBox();
            this.chk_clean_user_data = new System.Windows.Forms.CheckBox();
            this.btn_download = new System.Windows.Forms.Button();
            this.lbl_read_addr = new System.Windows.Forms.Label();
            this.txb_read_addr = new System.Windows.Forms.TextBox();
            this.lbl_read_length = new System.Windows.Forms.Label();
            this.txb_read_length = new System.Windows.Forms.TextBox();
            this.btn_read = new System.Windows.Forms.Button();
            this.lbl_read_file = new System.Windows.Forms.Label();
            this.txb_read_file = new System.Windows.Forms.TextBox();
            this.btn_select_read_file = new System.Windows.Forms.Button();
            this.lbl_language = new System.Windows.Forms.Label();
            this.cmb_language = new System.Windows.Forms.ComboBox();
            this.txb_log = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // lbl_file
            // 
            this.lbl_file.AutoSize = true;
            this.lbl_file.Location = new System.Drawing.Point(12, 16);
            this.lbl_file.Name = "lbl_file";
            this.lbl_file.TabIndex = 0;
            // 
            // cmb_file
            // 
            this.cmb_file.Location = new System.Drawing.Point(100, 12);
            this.cmb_file.Name = "cmb_file";
            this.cmb_file.Size = new System.Drawing.Size(364, 20);
            this.cmb_file.TabIndex = 1;
            // 
            // btn_load_bin
            // 
            this.btn_load_bin.Location = new System.Drawing.Point(470, 10);
            this.btn_load_bin.Name = "btn_load_bin";
            this.btn_load_bin.Size = new System.Drawing.Size(75, 23);
            this.btn_load_bin.TabIndex = 2;
            this.btn_load_bin.UseVisualStyleBackColor = true;
            this.btn_load_bin.Click += new System.EventHandler(this.btn_load_bin_Click);
            // 
            // btn_encrypt
            // 
            this.btn_encrypt.Location = new System.Drawing.Point(551, 10);
            this.btn_encrypt.Name = "btn_encrypt";
            this.btn_encrypt.Size = new System.Drawing.Size(75, 23);
            this.btn_encrypt.TabIndex = 3;
            this.btn_encrypt.UseVisualStyleBackColor = true;
            this.btn_encrypt.Click += new System.EventHandler(this.btn_encrypt_Click);
            // 
            // chk_update_cpu_only
            // 
            this.chk_update_cpu_only.AutoSize = true;
            this.chk_update_cpu_only.Location = new System.Drawing.Point(12, 46);
            this.chk_update_cpu_only.Name = "chk_update_cpu_only";
            this.chk_update_cpu_only.TabIndex = 4;
            // 
            // chk_filter_driver
            // 
            this.chk_filter_driver.AutoSize = true;
            this.chk_filter_driver.Location = new System.Drawing.Point(150, 46);
            this.chk_filter_driver.Name = "chk_filter_driver";
            this.chk_filter_driver.TabIndex = 5;
            // 
            // chk_integrity_check
            // 
            this.chk_integrity_check.AutoSize = true;
            this.chk_integrity_check.Location = new System.Drawing.Point(280, 46);
            this.chk_integrity_check.Name = "chk_integrity_check";
            this.chk_integrity_check.TabIndex = 6;
            // 
            // chk_clean_user_data
            // 
            this.chk_clean_user_data.AutoSize = true;
            this.chk_clean_user_data.Location = new System.Drawing.Point(410, 46);
            this.chk_clean_user_data.Name = "chk_clean_user_data";
            this.chk_clean_user_data.TabIndex = 7;
            // 
            // btn_download
            // 
            this.btn_download.Location = new System.Drawing.Point(551, 42);
            this.btn_download.Name = "btn_download";
            this.btn_download.Size = new System.Drawing.Size(75, 23);
            this.btn_download.TabIndex = 8;
            this.btn_download.UseVisualStyleBackColor = true;
            this.btn_download.Click += new System.EventHandler(this.btn_download_Click);
            // 
            // lbl_read_addr
            // 
            this.lbl_read_addr.AutoSize = true;
            this.lbl_read_addr.Location = new System.Drawing.Point(12, 79);
            this.lbl_read_addr.Name = "lbl_read_addr";
            this.lbl_read_addr.TabIndex = 9;
            // 
            // txb_read_addr
            // 
            this.txb_read_addr.Location = new System.Drawing.Point(100, 75);
            this.txb_read_addr.MaxLength = 10;
            this.txb_read_addr.Name = "txb_read_addr";
            this.txb_read_addr.Size = new System.Drawing.Size(90, 21);
            this.txb_read_addr.TabIndex = 10;
            // 
            // lbl_read_length
            // 
            this.lbl_read_length.AutoSize = true;
            this.lbl_read_length.Location = new System.Drawing.Point(200, 79);
            this.lbl_read_length.Name = "lbl_read_length";
            this.lbl_read_length.TabIndex = 11;
            // 
            // txb_read_length
            // 
            this.txb_read_length.Location = new System.Drawing.Point(260, 75);
            this.txb_read_length.Name = "txb_read_length";
            this.txb_read_length.Size = new System.Drawing.Size(90, 21);
            this.txb_read_length.TabIndex = 12;
            // 
            // btn_read
            // 
            this.btn_read.Location = new System.Drawing.Point(551, 73);
            this.btn_read.Name = "btn_read";
            this.btn_read.Size = new System.Drawing.Size(75, 23);
            this.btn_read.TabIndex = 13;
            this.btn_read.UseVisualStyleBackColor = true;
            this.btn_read.Click += new System.EventHandler(this.btn_read_Click);
            // 
            // lbl_read_file
            // 
            this.lbl_read_file.AutoSize = true;
            this.lbl_read_file.Location = new System.Drawing.Point(12, 108);
            this.lbl_read_file.Name = "lbl_read_file";
            this.lbl_read_file.TabIndex = 14;
            // 
            // txb_read_file
            // 
            this.txb_read_file.Location = new System.Drawing.Point(100, 104);
            this.txb_read_file.Name = "txb_read_file";
            this.txb_read_file.Size = new System.Drawing.Size(364, 21);
            this.txb_read_file.TabIndex = 15;
            // 
            // btn_select_read_file
            // 
            this.btn_select_read_file.Location = new System.Drawing.Point(470, 103);
            this.btn_select_read_file.Name = "btn_select_read_file";
            this.btn_select_read_file.Size = new System.Drawing.Size(75, 23);
            this.btn_select_read_file.TabIndex = 16;
            this.btn_select_read_file.Text = "...";
            this.btn_select_read_file.UseVisualStyleBackColor = true;
            this.btn_select_read_file.Click += new System.EventHandler(this.btn_select_read_file_Click);
            // 
            // lbl_language
            // 
            this.lbl_language.AutoSize = true;
            this.lbl_language.Location = new System.Drawing.Point(12, 137);
            this.lbl_language.Name = "lbl_language";
            this.lbl_language.TabIndex = 17;
            // 
            // cmb_language
            // 
            this.cmb_language.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmb_language.Items.AddRange(new object[] { "中文", "English" });
            this.cmb_language.Location = new System.Drawing.Point(100, 133);
            this.cmb_language.Name = "cmb_language";
            this.cmb_language.Size = new System.Drawing.Size(90, 20);
            this.cmb_language.TabIndex = 18;
            this.cmb_language.SelectedIndexChanged += new System.EventHandler(this.cmb_language_SelectedIndexChanged);
            // 
            // txb_log
            // 
            this.txb_log.Location = new System.Drawing.Point(12, 162);
            this.txb_log.Multiline = true;
            this.txb_log.Name = "txb_log";
            this.txb_log.ReadOnly = true;
            this.txb_log.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txb_log.Size = new System.Drawing.Size(614, 250);
            this.txb_log.TabIndex = 19;
            // 
            // main_form
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(638, 424);
            this.Controls.Add(this.txb_log);
            this.Controls.Add(this.cmb_language);
            this.Controls.Add(this.lbl_language);
            this.Controls.Add(this.btn_select_read_file);
            this.Controls.Add(this.txb_read_file);
            this.Controls.Add(this.lbl_read_file);
            this.Controls.Add(this.btn_read);
            this.Controls.Add(this.txb_read_length);
            this.Controls.Add(this.lbl_read_length);
            this.Controls.Add(this.txb_read_addr);
            this.Controls.Add(this.lbl_read_addr);
            this.Controls.Add(this.btn_download);
            this.Controls.Add(this.chk_clean_user_data);
            this.Controls.Add(this.chk_integrity_check);
            this.Controls.Add(this.chk_filter_driver);
            this.Controls.Add(this.chk_update_cpu_only);
            this.Controls.Add(this.btn_encrypt);
            this.Controls.Add(this.btn_load_bin);
            this.Controls.Add(this.cmb_file);
            this.Controls.Add(this.lbl_file);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "main_form";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.main_form_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private IContainer components = null;
        private Label lbl_file;
        private ComboBox cmb_file;
        private Button btn_load_bin;
        private Button btn_encrypt;
        private CheckBox chk_update_cpu_only;
        private CheckBox chk_filter_driver;
        private CheckBox chk_integrity_check;
        private CheckBox chk_clean_user_data;
        private Button btn_download;
        private Label lbl_read_addr;
        private TextBox txb_read_addr;
        private Label lbl_read_length;
        private TextBox txb_read_length;
        private Button btn_read;
        private Label lbl_read_file;
        private TextBox txb_read_file;
        private Button btn_select_read_file;
        private Label lbl_language;
        private ComboBox cmb_language;
        private TextBox txb_log;

        #endregion
    }
}
