/*
 * Runs a Windows Forms dialog that encrypts part of a firmware .bin image with a hex key. The user
 * picks the input path, or it comes prefilled from the form's Tag, and types a key. The encrypt
 * click reads the whole file into memory and checks a marker and a chip word at fixed header
 * positions. It then takes the region's offset and length from the header, encrypts that slice
 * with do_encrypt, and copies it back at the same offset. Every byte outside the region is saved
 * unchanged to a path the user chooses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace spv40_renrelor
{
    public class encrypt_form : Form
    {
        public encrypt_form()
        {
            InitializeComponent();
        }

        //数据加密
        private int do_encrypt(ref byte[] datas, int seed)
        {
            // Only whole 32-byte blocks are handled; any other length returns -1 and leaves datas
            // untouched, so a zero-length input passes and yields an empty array. Each block is
            // first turned into eight 32-bit planes, where plane b collects bit b of every byte,
            // with byte n landing at bit n.
            if (datas.Length % 32 != 0)
            {
                return -1;
            }

            List<byte> encrypted = new List<byte>();
            for (int i = 0; i < datas.Length; i += 32)
            {
                int[] planes = new int[8];
                byte[] block = datas.Skip(i).Take(32).ToArray();
                for (int bit = 0; bit < 8; bit++)
                {
                    for (int n = 0; n < 32; n++)
                    {
                        // Example: if block[5] is 0x03, bit 5 gets set in planes 0 and 1 and in no
                        // other plane.
                        planes[bit] |= (((block[n] & (1 << bit)) == 0) ? 0 : (1 << n));
                    }
                }
                int[] chained = new int[8];
                // Each plane is XORed with the previous output plane, starting from the key, so
                // chained[k] is seed XOR planes[0] through planes[k]. The chain restarts from seed
                // in every block, and planes[k] is recovered as chained[k] ^ chained[k-1].
                chained[0] = planes[0] ^ seed;
                chained[1] = planes[1] ^ chained[0];
                chained[2] = planes[2] ^ chained[1];
                chained[3] = planes[3] ^ chained[2];
                chained[4] = planes[4] ^ chained[3];
                chained[5] = planes[5] ^ chained[4];
                chained[6] = planes[6] ^ chained[5];
                chained[7] = planes[7] ^ chained[6];
                for (int plane = 0; plane < 8; plane++)
                {
                    // Eight 4-byte words per block, in the machine's byte order, so the output is
                    // exactly as long as the input.
                    encrypted.AddRange(BitConverter.GetBytes(chained[plane]));
                }
            }
            // The caller's array is replaced by a new one, which is why datas is passed by ref.
            datas = encrypted.ToArray();
            return 0;
        }

        private void encrypt_form_Load(object sender, EventArgs e)
        {
            // The opener may hand a path in Tag; it must be a string or the cast throws.
            if (this.Tag != null)
            {
                txb_input_file.Text = (string)this.Tag;
            }
        }

        private void btn_load_bin_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "选择固件";
            openFileDialog.Filter = "bin文件|*.bin";
            if (openFileDialog.ShowDialog(this) == DialogResult.OK)
            {
                txb_input_file.Text = openFileDialog.FileName;
            }
        }

        private void btn_encrypt_Click(object sender, EventArgs e)
        {
            // 筛查文件和格式
            if (txb_input_file.Text == string.Empty)
            {
                MessageBox.Show("请选择APP固件！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            string file_name = txb_input_file.Text;
            if (!File.Exists(file_name))
            {
                MessageBox.Show("找不到APP固件！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            if (txb_seed.Text == string.Empty)
            {
                MessageBox.Show("请填写秘钥！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            // 去除可能的0x
            string seed_text = txb_seed.Text.ToLower();
            // Lower-casing first lets an upper-case "0X" prefix be stripped as well.
            if (seed_text.StartsWith("0x"))
            {
                seed_text = seed_text.Remove(0, 2);
            }

            int seed;
            // HexNumber allows no prefix, hence the strip above. The text box's MaxLength of 10
            // fits "0x" plus eight digits. Values from 80000000 upward parse as negative ints,
            // which works, since seed is only XORed.
            if (!int.TryParse(seed_text, System.Globalization.NumberStyles.HexNumber, null, out seed))
            {
                MessageBox.Show("秘钥格式错误！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            FileInfo fileInfo = new FileInfo(file_name);
            if (fileInfo.Length < 0x1000) //这都不够一个向量表大
            {
                MessageBox.Show("固件长度过短，无法处理！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            byte[] bytes = new byte[(int)fileInfo.Length];

            // 读取文件
            try
            {
                using (StreamReader streamReader = new StreamReader(file_name))
                {
                    streamReader.BaseStream.Read(bytes, 0, (int)fileInfo.Length);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载固件时出错：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            // 解析文件--检查头4字节
            int head_magic = 0x40565053; //判断有没头
            // The marker is read from offset 4, not offset 0.
            int file_magic = BitConverter.ToInt32(bytes, 4);
            if (file_magic != head_magic)
            {
                MessageBox.Show("无法识别的固件！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            // 解析文件--磁盘分区1和数据偏移
            int disk_part1 = BitConverter.ToInt32(bytes, 8);
            // Only the low 24 bits of the word at offset 8 give where the region starts; the top
            // byte is dropped.
            int data_offset = disk_part1 & 0xffffff;

            // 解析文件--加密长度
            int endecrypt_len = BitConverter.ToInt32(bytes, 16);

            // 解析文件--检查芯片是否兼容
            int chipsinfo = BitConverter.ToInt32(bytes, 12);
            // Only the upper three bytes of the word at offset 12 must match; the lowest byte may
            // be anything.
            if ((chipsinfo & 0xffffff00u) != 0x4F414D00)
            {
                MessageBox.Show("不兼容的固件！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            // 检查加密区间是否符合0x20整数倍特征
            if (endecrypt_len % 32 != 0)
            {
                MessageBox.Show("加密区间长度错误，无法处理！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            // 加密数据
            byte[] encrypt_data = bytes.Skip(data_offset).Take(endecrypt_len).ToArray();
            do_encrypt(ref encrypt_data, seed);
            // Writing the slice back at its own offset keeps the header and the total file length
            // as they were.
            encrypt_data.CopyTo(bytes, data_offset);

            // 保存文件
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Title = "保存固件";
            saveFileDialog.Filter = "bin文件|*.bin";

            // Cancelling the save dialog drops the encrypted bytes with no message.
            if (saveFileDialog.ShowDialog(this) == DialogResult.OK)
            {
                try
                {
                    using (StreamWriter streamWriter = new StreamWriter(saveFileDialog.FileName, false))
                    {
                        // Writing through BaseStream skips the writer's text encoding, so the raw
                        // bytes go out as they are; false makes an existing file be overwritten.
                        streamWriter.BaseStream.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("保存固件时出错：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }
                MessageBox.Show("固件保存至：" + saveFileDialog.FileName, "完成", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        private void btn_cancel_Click(object sender, EventArgs e)
        {
            // Setting DialogResult on a modal form closes it and reports Cancel to the caller.
            DialogResult = DialogResult.Cancel;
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
        /// Creates and places the controls and subscribes the Load and Click handlers; without
        /// these subscriptions none of the handlers above would run.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.txb_input_file = new System.Windows.Forms.TextBox();
            this.txb_seed = new System.Windows.Forms.TextBox();
            this.btn_load_bin = new System.Windows.Forms.Button();
            this.btn_encrypt = new System.Windows.Forms.Button();
            this.btn_cancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(47, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "APP固件";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(0, 42);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(59, 12);
            this.label2.TabIndex = 1;
            this.label2.Text = "秘钥(HEX)";
            // 
            // txb_input_file
            // 
            this.txb_input_file.Location = new System.Drawing.Point(65, 12);
            this.txb_input_file.Name = "txb_input_file";
            this.txb_input_file.Size = new System.Drawing.Size(466, 21);
            this.txb_input_file.TabIndex = 2;
            // 
            // txb_seed
            // 
            this.txb_seed.Location = new System.Drawing.Point(65, 39);
            this.txb_seed.MaxLength = 10;
            this.txb_seed.Name = "txb_seed";
            this.txb_seed.Size = new System.Drawing.Size(100, 21);
            this.txb_seed.TabIndex = 3;
            // 
            // btn_load_bin
            // 
            this.btn_load_bin.Location = new System.Drawing.Point(537, 10);
            this.btn_load_bin.Name = "btn_load_bin";
            this.btn_load_bin.Size = new System.Drawing.Size(75, 23);
            this.btn_load_bin.TabIndex = 4;
            this.btn_load_bin.Text = "载入";
            this.btn_load_bin.UseVisualStyleBackColor = true;
            this.btn_load_bin.Click += new System.EventHandler(this.btn_load_bin_Click);
            // 
            // btn_encrypt
            // 
            this.btn_encrypt.Location = new System.Drawing.Point(171, 39);
            this.btn_encrypt.Name = "btn_encrypt";
            this.btn_encrypt.Size = new System.Drawing.Size(75, 23);
            this.btn_encrypt.TabIndex = 5;
            this.btn_encrypt.Text = "加密输出";
            this.btn_encrypt.UseVisualStyleBackColor = true;
            this.btn_encrypt.Click += new System.EventHandler(this.btn_encrypt_Click);
            // 
            // btn_cancel
            // 
            this.btn_cancel.Location = new System.Drawing.Point(537, 42);
            this.btn_cancel.Name = "btn_cancel";
            this.btn_cancel.Size = new System.Drawing.Size(75, 23);
            this.btn_cancel.TabIndex = 6;
            this.btn_cancel.Text = "取消";
            this.btn_cancel.UseVisualStyleBackColor = true;
            this.btn_cancel.Click += new System.EventHandler(this.btn_cancel_Click);
            // 
            // encrypt_form
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(624, 69);
            this.Controls.Add(this.btn_cancel);
            this.Controls.Add(this.btn_encrypt);
            this.Controls.Add(this.btn_load_bin);
            this.Controls.Add(this.txb_seed);
            this.Controls.Add(this.txb_input_file);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "encrypt_form";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "固件加密";
            this.Load += new System.EventHandler(this.encrypt_form_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private IContainer components = null;
        private Label label1;
        private Label label2;
        private TextBox txb_input_file;
        private TextBox txb_seed;
        private Button btn_load_bin;
        private Button btn_encrypt;
        private Button btn_cancel;

        #endregion
    }
}
