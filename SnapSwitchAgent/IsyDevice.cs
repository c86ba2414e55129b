using System;
using System.Xml.Linq;

namespace SnapSwitch
{
    /// <summary>
    /// Base class for Insteon devices.
    /// </summary>
    public abstract class IsyDevice : IsyNode
    {
        /// <summary>
        /// Creates a new IsyDevice object.
        /// </summary>
        /// <param name="address">Address (without node server prefix) of this IsyDevice.</param>
        protected IsyDevice(string address) : base(address)
        {
            DeviceTypeCode = string.Empty;
        }

        /// <summary>
        /// Gets or sets device type of this IsyDevice using the 4-byte format defined in the Insteon devID database.
        /// </summary>
        /// <value>A string of the form "x.x.x.x", where 'x' represents a decimal digit.</value>
        /// <remarks>
        /// The first two bytes of the identifier represent device categories. The third byte represents a
        /// model number/subcategory, and the fourth byte is the revision number. A value of zero (0) in the
        /// category bytes indicates a null value. Zero (0) should also be used in the fourth byte when a
        /// fourth byte (revision number) is not available.
        /// </remarks>
        public string DeviceTypeCode { get; set; }

        /// <summary>
        /// Passes null rather than the caller's context to the base, so the node-level update never
        /// sees the context a subclass was given.
        /// </summary>
        internal override void UpdateFromStatus(XElement statusElement, object context = null)
        {
            base.UpdateFromStatus(statusElement, null);

            foreach (XElement child in statusElement.Elements("property"))
            {
                // Properties missing either attribute are skipped; an element with an id but no
                // value leaves the current state untouched.
                string id = (string)child.Attribute("id"), value = (string)child.Attribute("value");
                if (id != null && value != null)
                {
                    UpdateFromStatusProperty(id, value);
                }
            }
        }

        /// <summary>
        /// Called once per property element, in document order; unknown ids should be ignored so
        /// new report fields do no harm.
        /// </summary>
        internal abstract void UpdateFromStatusProperty(string name, string value);
    }
}
