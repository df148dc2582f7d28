using System;

namespace EasyCapture
{
    /// <summary>
    /// An exception carrying a catalogue key + format args instead of a prose message.
    /// Resolved via L.T() in the Message getter so it re-evaluates when the UI language
    /// changes after the exception was thrown.
    /// </summary>
    internal class LocException : Exception
    {
        public readonly string Key;
        public readonly object[] Args;
        /// <summary>Optional HRESULT, included as eight hex digits by Message when non-zero.</summary>
        public int HResultCode;

        public LocException(string key, params object[] args)
        {
            Key = key;
            Args = args;
        }

        public override string Message
        {
            get
            {
                // The message is rebuilt on every read, so it follows the language that is current
                // when read, not when thrown.
                string m = L.T(Key, Args);
                // A code of 255 is shown as "000000FF" inside the "err.withCode" text.
                return HResultCode == 0 ? m : L.T("err.withCode", m, HResultCode.ToString("X8"));
            }
        }
    }
}
