/*
 * Holds one message in either direction, with its fields in wire order; the wire length is derived
 * from the frame.
 */
namespace TCISupportCOMServer
{
    public class IpcExchangeContainer
    {
        public byte ProtocolVersion { get; set; }
        public IpcExchangeType ExchangeType { get; set; }
        public string InvokeID { get; set; }
        public string FieldbusFrame { get; set; }
    }
}
