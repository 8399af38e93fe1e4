// Stand-in for the host program's platform API: the subscription flags of a SEV_SUBSCRIBE row.
namespace Briraria.Delo96.Api.Entities.Helpers
{
    /// <summary>Reads and writes the 0/1 flags of SEV_SUBSCRIBE.SUBSCRIPTIONS, one position per
    /// <see cref="SEV_SUBSCRIPTION"/> value.</summary>
    public class SEV_SUBSCRIBE_Helper
    {
        readonly SEV_SUBSCRIBE_Entity _subscribe;

        public SEV_SUBSCRIBE_Helper(SEV_SUBSCRIBE_Entity subscribe) { _subscribe = subscribe; }

        public bool HasSubscription(SEV_SUBSCRIPTION subscription)
        {
            string flags = _subscribe.SUBSCRIPTIONS ?? "";
            return (int)subscription < flags.Length && flags[(int)subscription] == '1';
        }

        public void SetSubscription(SEV_SUBSCRIPTION subscription, bool value)
        {
            char[] flags = (_subscribe.SUBSCRIPTIONS ?? "").PadRight((int)subscription + 1, '0').ToCharArray();
            flags[(int)subscription] = value ? '1' : '0';
            _subscribe.SUBSCRIPTIONS = new string(flags);
        }
    }
}
