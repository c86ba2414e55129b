/*
 * A switch device created from an address whose StatusText is always an empty string.
 */
namespace SnapSwitch
{
    public class IsyBasicSwitch : IsySwitch
    {
        public IsyBasicSwitch(string address)
            : base(address)
        {
        }

        public override string StatusText
        {
            get
            {
                return string.Empty;
            }
        }
    }
}
