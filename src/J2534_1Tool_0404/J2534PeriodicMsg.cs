namespace J2534_1Tool_0404
{
    /// <summary>
    /// The hex in msg is in the form CreatePTMsgFromString accepts. For example, "07E0" becomes two
    /// data bytes.
    /// </summary>
    class J2534PeriodicMsg
    {
        public string msg;      // hex value
        public uint txFlags;    // bit mask of desired tx flags
        public uint interval;   // periobic delay between msgs
        public uint msgId;      // message id for messages
        public ProtocolId prot;

        public bool enabled;    // control if currently active, if not active, loop doesn't send.

        public J2534PeriodicMsg(
                string msg,     // will need to be converted
                uint txFlags,   // tx flags for txmessage
                uint interval,
                uint msgId,
                bool enabled = true,  // if periodic msg should be enabled at start
                ProtocolId prot = default(ProtocolId))
        {
            this.msg= msg;     
            this.txFlags= txFlags;   
            this.interval = interval;
            this.msgId = msgId;  // id of this message, assigned by manager, if changed by device, update here.
            this.enabled = enabled;
            // If no protocol is passed, prot is the enum's zero value.
            this.prot = prot;
        }
    }
}
