/*
 * Declares the native USB operations: library setup and teardown, walking the device list and
 * reading device descriptors, opening a device by list entry or by vendor and product id, claiming
 * interfaces, data reads and writes, control transfers and closing. Every function returns an int
 * except spv40_get_device_from_list, which returns a device pointer. Outputs come back through ref
 * parameters or caller-owned byte arrays. renrelor_api calls spv40_hid_write and spv40_hid_read
 * and compares their results with libusb_error values.
 */
using System;

namespace spv40_renrelor
{
    /// <summary>
    /// P/Invoke bindings to renrelor_hid.dll. Names, argument order and the Cdecl convention must match
    /// the native exports exactly.
    /// </summary>
    class spv40_hid
    {
        /// <summary>
        /// Follows the 18-byte USB device descriptor. Each field falls on its natural boundary (the
        /// ushorts at offsets 2, 8, 10 and 12), so Pack = 4 inserts no padding and the struct is 18
        /// bytes.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
        internal struct device_descriptor
        {
            public byte bLength;
            public byte bDescriptorType;
            public ushort bcdUSB;
            public byte bDeviceClass;
            public byte bDeviceSubClass;
            public byte bDeviceProtocol;
            public byte bMaxPacketSize0;
            public ushort idVendor;
            public ushort idProduct;
            public ushort bcdDevice;
            public byte iManufacturer;
            public byte iProduct;
            public byte iSerialNumber;
            public byte bNumConfigurations;
        }

        [System.Runtime.InteropServices.DllImport("renrelor_hid.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal extern static int spv40_usb_init();

        [System.Runtime.InteropServices.DllImport("renrelor_hid.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal extern static int spv40_usb_deinit();


        /// <summary>
        /// dev_list is passed by reference so the native side can store the list pointer in it;
        /// that pointer is what spv40_get_device_from_list and spv40_release_device_list take.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("renrelor_hid.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal extern static int spv40_get_device_list(ref IntPtr dev_list);

        [System.Runtime.InteropServices.DllImport("renrelor_hid.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal extern static int spv40_release_device_list(IntPtr dev_list);

        [System.Runtime.InteropServices.DllImport("renrelor_hid.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal extern static IntPtr spv40_get_device_from_list(IntPtr dev_list, int index);

        /// <summary>
        /// desc is filled in place through ref, so its managed layout must match the native one.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("renrelor_hid.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal extern static int spv40_get_device_descriptor(IntPtr dev, int index, ref device_descriptor desc);



        /// <summary>
        /// Both open calls hand the new handle back through the ref parameter, and the pid_vid form
        /// takes vid before pid.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("renrelor_hid.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal extern static int spv40_usb_open(IntPtr dev, ref IntPtr handle);

        [System.Runtime.InteropServices.DllImport("renrelor_hid.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal extern static int spv40_usb_open_with_pid_vid(ref IntPtr handle, UInt16 vid, UInt16 pid);



        [System.Runtime.InteropServices.DllImport("renrelor_hid.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal extern static int spv40_usb_claim_interface(IntPtr handle, int interface_number);

        [System.Runtime.InteropServices.DllImport("renrelor_hid.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal extern static int spv40_usb_release_interface(IntPtr handle, int interface_number);


        /// <summary>
        /// product is a caller-owned byte array filled by the native side up to product_len bytes;
        /// byte[] is blittable, so the interop layer pins it rather than copying it. iProduct is a
        /// string index as in device_descriptor.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("renrelor_hid.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal extern static int spv40_usb_string_descriptor_ascii(IntPtr dev, byte iProduct, byte[] product, int product_len);


        /// <summary>
        /// actual_len receives the number of bytes moved. renrelor_api reads the int result as a
        /// libusb_error code.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("renrelor_hid.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal extern static int spv40_hid_read(IntPtr handle, byte ep, byte[] pbuf, int buf_len, ref int actual_len, int timeout);

        /// <summary>
        /// Same contract as spv40_hid_read; renrelor_api always passes a full 512-byte buffer here.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("renrelor_hid.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal extern static int spv40_hid_write(IntPtr handle, byte ep, byte[] pbuf, int buf_len, ref int actual_len, int timeout);

        /// <summary>
        /// Arguments follow the fields of a USB setup packet: request type, request, value, index,
        /// then the data with its length.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("renrelor_hid.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal extern static int spv40_control_transfer(IntPtr handle, byte request_type, byte b_request, ushort w_value, ushort w_index, byte[] data, ushort w_length, int timeout);


        /// <summary>
        /// Takes a handle obtained from one of the open calls.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("renrelor_hid.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal extern static int spv40_usb_close(IntPtr handle);
    }
}
