/*
 * Represents one CAN frame with an identifier, a standard or extended flag and at most eight data
 * bytes, and converts it to and from the driver's CANMsg_ext structure. Identifiers are masked to
 * 11 bits for standard frames and 29 bits for extended ones. In the driver structure, bit 31 of
 * the identifier carries the extended flag. Outside code reads the data only through the read-only
 * Data view, which is built on first use.
 */
using System.Collections.Generic;

namespace CANIO
{
	public class CANMsg
	{
		/// <summary>
		/// The identifier is masked to fit the frame type, so 0x12345 given as standard becomes
		/// 0x345. Data stops being taken once eight bytes are held, because the list starts with
		/// capacity 8; null data gives an empty frame.
		/// </summary>
		public CANMsg(uint ou32_id = 0x0, bool oq_ext = false, IEnumerable<byte> oc_data = null)
		{
			mq_ext = oq_ext;
			if (mq_ext) 
			{ 
				mu32_id = ou32_id & 0x1FFFFFFF; 
			}
			else
			{ 
				mu32_id = ou32_id & 0x7FF; 
			}
			if (oc_data != null)
			{
				foreach (byte u8_data in oc_data) 
				{ 
					mc_data.Add(u8_data);
					if (mc_data.Count == mc_data.Capacity)
					{
						break;
					}
				}
			}
		}

		/// <summary>
		/// The copy refers to the same data list and read-only view as the source rather than to
		/// new ones.
		/// </summary>
		public CANMsg(CANMsg oc_copy)
		{
			mu32_id = oc_copy.mu32_id;
			mq_ext = oc_copy.mq_ext;
			mc_data = oc_copy.mc_data;
			mc_roData = oc_copy.mc_roData;
		}

		internal CANMsg(ref CANMsg_ext oqt_msg)
		{
			// Bit 31 set means extended: 0x98EEFF00 gives an extended frame with identifier
			// 0x18EEFF00.
			if ((oqt_msg.u32_id & 0x80000000) != 0)
			{
				mq_ext = true;
				mu32_id = oqt_msg.u32_id & 0x1FFFFFFF;
			}
			else
			{
				mq_ext = false;
				mu32_id = oqt_msg.u32_id & 0x7FF;
			}

			// The length from the driver is capped at eight, and the switch maps each index to the
			// structure's separate byte fields.
			for (int u = 0; (u < oqt_msg.u8_length) && (u < mc_data.Capacity); u++)
			{
				switch (u)
				{
					case 0: mc_data.Add(oqt_msg.u8_d0); break;
					case 1: mc_data.Add(oqt_msg.u8_d1); break;
					case 2: mc_data.Add(oqt_msg.u8_d2); break;
					case 3: mc_data.Add(oqt_msg.u8_d3); break;
					case 4: mc_data.Add(oqt_msg.u8_d4); break;
					case 5: mc_data.Add(oqt_msg.u8_d5); break;
					case 6: mc_data.Add(oqt_msg.u8_d6); break;
					case 7: mc_data.Add(oqt_msg.u8_d7); break;
					default: break;
				}
			}
		}

		/// <summary>
		/// Both identifier forms take nine characters, so standard and extended frames line up: "
		/// 18EEFF00 [2] 0A FF" against "      123 [0]".
		/// </summary>
		public override string ToString()
		{
			string c_out;
			if (mq_ext)
			{
				c_out = " " + mu32_id.ToString("X").PadLeft(8, '0');
			}
			else
			{
				c_out = "      " + mu32_id.ToString("X").PadLeft(3, '0');
			}
			c_out += " [" + mc_data.Count.ToString() + "]";
			foreach (byte u8_data in mc_data)
			{
				c_out += " " + u8_data.ToString("X").PadLeft(2, '0');
			}
			return c_out;
		}

		/// <summary>
		/// The length is the data count, at most eight; byte fields beyond it stay zero from the
		/// fresh structure.
		/// </summary>
		internal CANMsg_ext Raw()
		{
			CANMsg_ext qt_msg = new CANMsg_ext();
			qt_msg.u32_id = mu32_id;
			if (mq_ext)
			{
				qt_msg.u32_id |= 0x80000000;
			}
			qt_msg.u8_length = (byte)mc_data.Count;
			for (int u = 0; u < qt_msg.u8_length; u++)
			{
				switch (u)
				{
					case 0: qt_msg.u8_d0 = mc_data[u]; break;
					case 1: qt_msg.u8_d1 = mc_data[u]; break;
					case 2: qt_msg.u8_d2 = mc_data[u]; break;
					case 3: qt_msg.u8_d3 = mc_data[u]; break;
					case 4: qt_msg.u8_d4 = mc_data[u]; break;
					case 5: qt_msg.u8_d5 = mc_data[u]; break;
					case 6: qt_msg.u8_d6 = mc_data[u]; break;
					case 7: qt_msg.u8_d7 = mc_data[u]; break;
					default: break;
				}
			}
			return qt_msg;
		}

		public uint Id { get { return mu32_id; } }
		public bool Ext { get { return mq_ext; } }
		/// <summary>
		/// The view is created once and reflects later changes to the underlying list.
		/// </summary>
		public System.Collections.ObjectModel.ReadOnlyCollection<byte> Data { get { if (mc_roData == null) { mc_roData = new System.Collections.ObjectModel.ReadOnlyCollection<byte>(mc_data); } return mc_roData; } }

		private uint mu32_id = 0;
		private bool mq_ext = false;
		private List<byte> mc_data = new List<byte>(8);
		private System.Collections.ObjectModel.ReadOnlyCollection<byte> mc_roData = null;
	}
}
