/*
 * Byte-backed, serializable Exchange folder kinds, with Undefined as zero.
 */
using System;

namespace QuabeRia.Apps.Common.Models.Enums
{
    [Serializable]
    public enum ExchangeFolderType : byte
    {
        Undefined = 0,
        Appointment = 1,
        Contact = 2,
        Journal = 3,
        Custom = 4,
        Mail = 5,
        Note = 6,
        /// <summary>
        /// Note, Notes and Post all equal 6, so a stored 6 cannot tell them apart.
        /// </summary>
        Notes = Note,
        Post = 6,
        Task = 7
    }
}
