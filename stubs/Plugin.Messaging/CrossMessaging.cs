// Stand-in for the Xam.Plugins.Messaging package (namespace Plugin.Messaging): the phone dialer only.
using System;

namespace Plugin.Messaging
{
    public interface IPhoneCallTask
    {
        bool CanMakePhoneCall { get; }

        void MakePhoneCall(string number, string name = null);
    }

    public interface IMessaging
    {
        IPhoneCallTask PhoneDialer { get; }
    }

    public static class CrossMessaging
    {
        /// <summary>Receives the number to dial; the platform head replaces it.</summary>
        public static Action<string> DialHook { get; set; } = number => Console.WriteLine("Dialing " + number);

        public static IMessaging Current { get; } = new Messaging();

        private sealed class Messaging : IMessaging, IPhoneCallTask
        {
            public IPhoneCallTask PhoneDialer => this;

            /// <summary>
            /// Here this is true whenever DialHook is set, unlike the plugin, which asks the device
            /// whether it can place calls.
            /// </summary>
            public bool CanMakePhoneCall => DialHook != null;

            public void MakePhoneCall(string number, string name = null)
            {
                if (string.IsNullOrWhiteSpace(number)) throw new ArgumentException("No number to dial.", nameof(number));
                (DialHook ?? throw new InvalidOperationException("No dialer is set."))(number);
            }
        }
    }
}
