/*
 * An email address that also carries a meeting response state, built empty, from an existing
 * EmailAddress, or from a name, address and routing type. Clone copies the address fields and both
 * response fields into a new instance. GetHashCode depends on the address alone, which
 * AttendeeEqualsComparer relies on for its address-based equality.
 */
using System;
using QuabeRia.Apps.Common.Models.Enums;

namespace QuabeRia.Apps.Common.Models
{
    [Serializable]
    public sealed class Attendee : EmailAddress
    {
        public Attendee() { }
        /// <summary>
        /// Copies five fields from mailbox; mailbox must not be null.
        /// </summary>
        public Attendee(EmailAddress mailbox)
        {
            Address = mailbox.Address;
            UniqueId = mailbox.UniqueId;
            MailboxType = mailbox.MailboxType;
            Name = mailbox.Name;
            RoutingType = mailbox.RoutingType;
        }
        public Attendee(string smtpAddress)
        {
            Address = smtpAddress;
        }

        public Attendee(string name, string smtpAddress)
        {
            Name = name;
            Address = smtpAddress;
        }

        public Attendee(string name, string smtpAddress, string routingType)
        {
            Name = name;
            Address = smtpAddress;
            RoutingType = routingType;
        }

        public DateTime? LastResponseTime { get; set; }

        public MeetingResponseType? ResponseType { get; set; }

        /// <summary>
        /// UniqueId is not copied, so the clone keeps a new instance's default for it.
        /// </summary>
        public Attendee Clone()
        {
            Attendee attendee = new Attendee();
            attendee.Address = Address;
            attendee.MailboxType = MailboxType;
            attendee.Name = Name;
            attendee.RoutingType = RoutingType;
            attendee.LastResponseTime = LastResponseTime;
            attendee.ResponseType = ResponseType;

            return attendee;
        }

        public override int GetHashCode()
        {
            // Every attendee with a null or empty address hashes to 0.
            if (string.IsNullOrEmpty(Address)) return 0;
            return Address.GetHashCode();
        }
    }
}
