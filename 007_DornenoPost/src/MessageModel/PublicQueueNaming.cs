using System;

namespace Dorneno.Post.MessageModel
{
    /// <summary>DNS-label safe queue name derived from a public queue id (GUID).</summary>
    public static class PublicQueueNaming
    {
        /// <summary>Constant prefix for all public queue names.</summary>
        public const string DefaultPrefix = "post-public";

        /// <summary>
        /// "N" format gives 32 hex digits without hyphens, so names are always 44 characters.
        /// </summary>
        public static string BuildName(Guid publicQueueId)
            => $"{DefaultPrefix}-{publicQueueId:N}";
    }
}
