/*
 * Holds one theme's styles keyed by Name, creating a bATRConfigurationStyle for each entry read;
 * with no ConfigurationCollection attribute the base class defaults apply.
 */
using System.Configuration;


namespace bATR.Config
{
    public class bATRConfigurationStyleCollection : ConfigurationElementCollection
    {
        public bATRConfigurationStyle this[int index]
        {
            get
            {
                return base.BaseGet(index) as bATRConfigurationStyle;
            }
            set
            {
                // Removing first makes the assignment replace the element at that index rather
                // than insert beside it.
                if (base.BaseGet(index) != null)
                {
                    base.BaseRemoveAt(index);
                }
                this.BaseAdd(index, value);
            }
        }

          protected override ConfigurationElement CreateNewElement()
        {
            return new bATRConfigurationStyle();
        }

        
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((bATRConfigurationStyle)element).Name;
        }
    }
}
