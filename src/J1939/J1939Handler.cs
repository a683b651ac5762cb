/*
 * Adds J1939 message handling on top of a CANHandler. Cycle reads raw frames and wraps them as
 * J1939Msg, keeping valid ones addressed to this node or to everyone (or all of them when this
 * node has no address). It records address claims into a node table, hands transport-connection
 * frames to per-connection objects and queues the rest for GetMessage. It then gives every open
 * connection a turn, sends the frames each produces, queues completed results, drops finished
 * connections, and opens J1939Tx connections for messages SendMessage queued because IsCANMsg was
 * false. The CAN handler is either borrowed or created and owned, and Close shuts it down only
 * when owned.
 */
using System.Collections.Generic;
using System.Linq;

using CANIO;

namespace J1939
{
    public class J1939Handler
    {
        /// <summary>
        /// PGNs of the J1939 request and address-claim messages, matched against incoming frames
        /// and used for outgoing requests.
        /// </summary>
        public const ushort PgnRequest = 0xEA00;
        public const ushort PgnAddrClaim = 0xEE00;
        public const ushort PgnAddrCmd = 0xFED8;

		public const byte DefaultAddr = 249;

        /// <summary>
        /// Borrowed from the caller or created here; mq_localCan records which, so Close knows
        /// whether to close it.
        /// </summary>
        private CANHandler mc_canHandler = null;
		private bool mq_localCan = false;
        /// <summary>
        /// This node's source address. AddrNull means no address: Cycle then accepts every
        /// destination, and single-frame sends keep the source they were built with.
        /// </summary>
        private byte mu8_us;

        private List<J1939Msg> mc_listMsgs = new List<J1939Msg>();
        /// <summary>
        /// Maps a source address to the NAME from its latest address claim. The map is sorted, so
        /// NodeList comes out in ascending address order.
        /// </summary>
        private SortedDictionary<byte, J1939Name> mc_mapNodes = new SortedDictionary<byte, J1939Name>();
		/// <summary>
		/// Open receive and transmit connections, keyed by a message and compared with
		/// J1939ConnectionCompare so that frames of one connection find the same entry.
		/// </summary>
		private SortedDictionary<J1939Msg, J1939Connection> mc_mapConnections = new SortedDictionary<J1939Msg, J1939Connection>(new J1939ConnectionCompare());
		/// <summary>
		/// Messages waiting for a connection slot. Cycle turns them into J1939Tx connections once
		/// their key is free.
		/// </summary>
		private List<J1939Msg> mc_listTxConnectionMsgs = new List<J1939Msg>();
        public J1939Handler(byte ou8_us = J1939Msg.AddrNull, CANHandler oc_canHandler = null)
        {
            // The broadcast address cannot be a source, so it is replaced by AddrNull.
            mu8_us = (ou8_us == J1939Msg.AddrBcast ? J1939Msg.AddrNull : ou8_us);
			if (oc_canHandler != null)
			{
				mc_canHandler = oc_canHandler;
			}
			else
			{
				mq_localCan = true;
				mc_canHandler = new CANHandler();
				// An owned CAN handler uses the default library and Bitrate(250), which also marks
				// it initialized, so no Start is needed.
				mc_canHandler.Bitrate(250);
			}
        }

		~J1939Handler()
		{
			Close();
		}

		public void Close()
		{
			// A borrowed handler is left open for its owner.
			if (mq_localCan)
			{
				mc_canHandler.Close();
			}
		}

        public void Cycle()
        {
            mc_canHandler.Cycle();

			List<J1939Msg> listRemove;

            while (mc_canHandler.Count > 0)
            {
                J1939Msg jMsg = new J1939Msg(mc_canHandler.GetMessage());
                if (jMsg.IsValid)
                {
                    // Frames for other nodes are dropped unless this node has no address.
                    if ((mu8_us == J1939Msg.AddrNull) || (jMsg.Dest == J1939Msg.AddrBcast) || (jMsg.Dest == mu8_us))
                    {
						bool q_queueMsg = true;
						if (jMsg.Page == 0)
						{
							// Claims are stored, not queued. A claim from the null address is
							// queued as an ordinary message.
							if (jMsg.Pgn == PgnAddrClaim && jMsg.Src != J1939Msg.AddrNull)
							{
								mc_mapNodes[jMsg.Src] = new J1939Name(jMsg.Data);
								q_queueMsg = false;
							}
							else if (jMsg.Pgn != PgnRequest && J1939Connection.IsConnection(jMsg))
							{
								// Request frames never count as connection frames. A frame
								// matching an open connection goes to it, and a new connection
								// starts only when IsRxStart accepts the frame; other connection
								// frames are dropped.
								if (mc_mapConnections.ContainsKey(jMsg))
								{
									mc_mapConnections[jMsg].Process(jMsg);
								}
								else if (J1939Connection.IsRxStart(jMsg))
								{
									mc_mapConnections[jMsg] = new J1939Rx(jMsg);
								}
								q_queueMsg = false;
							}
						}

                        if (q_queueMsg)
                        {
                            mc_listMsgs.Add(jMsg);
                        }
                    }
                }
            }

			// Second phase: every connection is driven, whether or not a frame arrived for it in
			// this cycle.
			listRemove = new List<J1939Msg>();
			foreach (var pair in mc_mapConnections)
			{
				pair.Value.Process(null);
				while (pair.Value.Count > 0)
				{
					SendMessage(pair.Value.GetMessage());
					if (pair.Value.Count > 0)
					{
						// Waits 5 ms between consecutive frames of one connection, but not after
						// the last one. This blocks the caller, which in the main window is the UI
						// thread.
						System.Threading.Thread.Sleep(5);
					}
				}
				// A completed connection's result joins the queue like any other received message.
				if (pair.Value.IsComplete && (pair.Value.GetResult() != null)) { mc_listMsgs.Add(pair.Value.GetResult()); }
				if (pair.Value.IsAborted || pair.Value.IsComplete)
				{
					listRemove.Add(pair.Key);
				}
			}
			// Removal happens after the loop because a SortedDictionary cannot change while it is
			// being enumerated.
			foreach (var jMsg in listRemove) { mc_mapConnections.Remove(jMsg); }
			listRemove.Clear();

			// A pending message waits while a connection with the same key is open, so two
			// transfers with one key run one after another.
			foreach (var jMsg in mc_listTxConnectionMsgs)
			{
				if (!mc_mapConnections.ContainsKey(jMsg))
				{
					mc_mapConnections[jMsg] = new J1939Tx(jMsg);
					listRemove.Add(jMsg);
				}
			}
			foreach (var jMsg in listRemove) { mc_listTxConnectionMsgs.Remove(jMsg); }
        }

        public J1939Msg GetMessage()
        {
            if (mc_listMsgs.Count > 0)
            {
                J1939Msg jMsg = mc_listMsgs[0];
                mc_listMsgs.RemoveAt(0);
                return jMsg;
            }

            return null;
        }

		/// <summary>
		/// Returns false when CAN is not initialized or the destination is AddrNull. For a
		/// multi-frame message, true only means it was queued; the transfer itself runs in later
		/// Cycle calls.
		/// </summary>
		public bool SendMessage(J1939Msg oc_jMsg)
		{
			if (!mc_canHandler.IsGood || (oc_jMsg.Dest == J1939Msg.AddrNull))
			{
				return false;
			}
			if (oc_jMsg.IsCANMsg)
			{
				if (mu8_us == J1939Msg.AddrNull)
				{
					// With no own address, the frame goes out with the source it already carries.
					return mc_canHandler.SendMessage(oc_jMsg.GetMessage());
				}
				else
				{
					return mc_canHandler.SendMessage(new J1939Msg(oc_jMsg.Pgn, mu8_us, oc_jMsg.Dest, oc_jMsg.Data, oc_jMsg.Priority, oc_jMsg.Page).GetMessage());
				}
			}
			else if ((mu8_us != J1939Msg.AddrNull) || (oc_jMsg.Dest == J1939Msg.AddrBcast))
			{
				// Queued as the peer sees it (source and destination swapped), so the connection's
				// key matches the peer's replies; J1939Tx swaps them back in every frame it sends.
				mc_listTxConnectionMsgs.Add(new J1939Msg(oc_jMsg.Pgn, oc_jMsg.Dest, mu8_us, oc_jMsg.Data, oc_jMsg.Priority, oc_jMsg.Page));
				return true;
			}
			return false;
		}

        public bool AddrRequest(byte ou8_dest = J1939Msg.AddrBcast)
        {
            return Request(PgnAddrClaim, ou8_dest);
        }

        public bool Request(ushort ou16_pgn, byte ou8_dest = J1939Msg.AddrBcast, byte ou8_page = J1939Msg.PageDefault)
        {
			// The request payload is the PGN low byte, the PGN high byte, then the page: 0xEE00
			// gives 0x00, 0xEE and the page byte.
			List<byte> data = new List<byte>(3) { (byte)(ou16_pgn & 0xFF), (byte)((ou16_pgn >> 8) & 0xFF), ou8_page };
			J1939Msg jMsg = new J1939Msg(PgnRequest, mu8_us, ou8_dest, data, J1939Msg.PriDefault, J1939Msg.PageDefault);
			return SendMessage(jMsg);
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the node table; it returns null for an address
        /// that never claimed.
        /// </summary>
        public J1939Name GetName(byte ou8_node)
        {
            if (mc_mapNodes.ContainsKey(ou8_node))
            {
                return new J1939Name(mc_mapNodes[ou8_node]);
            }
            return null;
        }

        /// <summary>
        /// Returns a snapshot that later claims do not change.
        /// </summary>
        public List<byte> NodeList() { return mc_mapNodes.Keys.ToList(); }

		public bool IsGood { get { return mc_canHandler.IsGood; } }

        public int Count { get { return mc_listMsgs.Count; } }

		public byte Address { get { return mu8_us; } }
    }
}
