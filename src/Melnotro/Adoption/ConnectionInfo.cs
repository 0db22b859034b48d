/*
 * Immutable server URL and session id pair compared by value with ordinal string equality, so two
 * URLs that differ only by a trailing slash count as different connections.
 */
namespace Melnotro.Adoption
{
    internal class ConnectionInfo
    {
        public static readonly ConnectionInfo Empty = new ConnectionInfo(null, null);

        public ConnectionInfo(string serverUrl, string sessionId)
        {
            this.ServerUrl = serverUrl;
            this.SessionId = sessionId;
        }

        public string ServerUrl { get; }
        public string SessionId { get; }

        /// <summary>
        /// Valid only when both parts are non-empty, so Empty is never valid.
        /// </summary>
        public bool IsValid() => !string.IsNullOrEmpty(this.ServerUrl) && !string.IsNullOrEmpty(this.SessionId);

        public override bool Equals(object obj) =>
            obj is ConnectionInfo other && other.ServerUrl == this.ServerUrl && other.SessionId == this.SessionId;

        /// <summary>
        /// Null hashes like an empty string.
        /// </summary>
        public override int GetHashCode() => (this.ServerUrl ?? string.Empty).GetHashCode() ^ (this.SessionId ?? string.Empty).GetHashCode();
    }
}
