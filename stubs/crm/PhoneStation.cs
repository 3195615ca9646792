// Stand-in for PhoneStation, the in-house SIP softphone library that talks to the PBX (not to be
// had here). It has no SIP stack: registration reports RegStates.Error and a dial reports
// CallStates.Failed, so the CRM shows that no telephone is there.
using System;

namespace PhoneStation
{
    public enum RegStates { Registered, Invalid, Error }

    public enum CallStates { Failed, Established, Busy, Disconnecting, Terminated, Disconnected, Idle, InCall16 }

    public class SoftPhone
    {
        public string Address { get; set; }
        public int Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }

        public event EventHandler<RegStates> NewLineState;
        public event EventHandler<CallStates> NewCallState;

        public void SoftPhoneCreate() => NewLineState?.Invoke(this, RegStates.Error);

        public void StartDial(string number) => NewCallState?.Invoke(this, CallStates.Failed);

        public void EndDial() => NewCallState?.Invoke(this, CallStates.Disconnected);

        /// <summary>A DTMF tone; there is no call to send it on.</summary>
        public void Play(char tone) { }

        public void Close() { }
    }
}
