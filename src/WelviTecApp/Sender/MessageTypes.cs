/*
 * Message type strings for the sender. Each value equals its constant's name with the Type prefix
 * removed; for example, TypeCrash is "Crash".
 */
namespace QuabeRia.Apps.Common.WelviTecApp.Sender
{
    public static class MessageTypes
    {
        public const string TypeFirstLaunch = "FirstLaunch";
        public const string TypeTermsAgreed = "TermsAgreed";
        public const string TypeTermsDeclined = "TermsDeclined";
        public const string TypeLogonSuccessful = "LogonSuccessful";
        public const string TypeLogonFailed = "LogonFailed";
        public const string TypeSupportRequest = "SupportRequest";
        public const string TypeError = "Error";
        public const string TypeCrash = "Crash";
    }
};
