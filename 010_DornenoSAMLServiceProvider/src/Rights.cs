namespace Dorneno.SAML.ServiceProvider
{
    using System;

    /// <summary>
    /// The set of rights that can be applied to applications, entities and fields.
    /// </summary>
    [Flags]
    public enum Rights
    {
        /// <summary>
        /// No rights (zero ones)
        /// </summary>
        None = 0x00,

        /// <summary>
        /// Read only right (first bit to one)
        /// </summary>
        Read = 0x01,

        /// <summary>
        /// Change existing items right (second bit to one). Adding +2 to Read will give read and change rights.
        /// </summary>
        Change = 0x02,

        /// <summary>
        /// Add new items right (third bit to one). Adding +4 to Read will give read and add rights.
        /// </summary>
        Add = 0x04,

        /// <summary>
        /// Delete existing items right (fourth bit to one). Adding +8 to Read will give read and delete rights.
        /// </summary>
        Delete = 0x08,
    }
}
