/*
 * Holds one service's id, state and since value as strings.
 */
namespace TelleMex.Manager
{
    internal sealed class ServiceState
    {
        public string Id { get; set; }
        public string State { get; set; }
        public string Since { get; set; }
    }
}
