/*
 * Holds user settings with their defaults and is marked Serializable so the whole object can be
 * persisted; the constructor fills all ten history slots with empty strings so none starts as
 * null.
 */
using System;

namespace spv40_renrelor
{
    [Serializable]
    public class renrelor_config
    {
        public bool update_cpu_only = true;
        public string[] file_name_history = new string[10];
        public bool flag_filter_driver = false;
        public bool flag_integrity_check = false;
        public bool flag_clean_user_data = false;

        public UInt32 read_addr = 0x48000000;
        public int read_length = 0;
        public string read_data_file = string.Empty;

        public int language_flag = 1;

        public renrelor_config()
        {
            for (int i=0;i< file_name_history.Length ; i++)
            {
                file_name_history[i] = string.Empty;
            }
        }

    }
}
