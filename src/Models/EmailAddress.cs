/*
 * Holds an email address with an optional display name, routing type and mailbox type.
 */
using System;
using QuabeRia.Apps.Common.Models.Enums;

namespace QuabeRia.Apps.Common.Models
{
    [Serializable]
    public class EmailAddress
    {
        public EmailAddress()
        {
        }

        public EmailAddress(string smtpAddress)
        {
            Address = smtpAddress;
        }

        /// <summary>
        /// The constructors chain, so each longer one first sets the fields of the shorter one and
        /// then adds its own.
        /// </summary>
        public EmailAddress(string name, string smtpAddress) : this(smtpAddress)
        {
            Name = name;
        }

        public EmailAddress(string name, string address, string routingType) : this(name, address)
        {
            RoutingType = routingType;
        }

        public EmailAddress(string name, string address, string routingType, MailboxType mailboxType) : this(name, address, routingType)
        {
            MailboxType = mailboxType;
        }

        public string Address { get; set; }

        /// <summary>
        /// No constructor sets UniqueId; it stays null until it is assigned.
        /// </summary>
        public string UniqueId { get; set; }

        /// <summary>
        /// Nullable, and null unless the four-argument constructor or the setter assigns it.
        /// </summary>
        public MailboxType? MailboxType { set; get; }

        public string Name { get; set; }

        public string RoutingType { get; set; }
    }
}
