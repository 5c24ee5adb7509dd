/*
 * Holds the section's themes keyed by Name; the attribute makes each entry a theme element in the
 * BasicMapAlternate form, and each one read becomes a bATRConfigurationTheme.
 */
using System.Configuration;


namespace bATR.Config
{
     [ConfigurationCollection(typeof(bATRConfigurationTheme), CollectionType = ConfigurationElementCollectionType.BasicMapAlternate, AddItemName = "theme")]
    public class bATRConfigurationThemeCollection : ConfigurationElementCollection
    {
        public bATRConfigurationTheme this[int index]
        {
            get
            {
                return base.BaseGet(index) as bATRConfigurationTheme;
            }
            set
            {
                // Removing any existing element first means assigning replaces the theme at that
                // index instead of inserting a new one.
                if (base.BaseGet(index) != null)
                {
                    base.BaseRemoveAt(index);
                }
                this.BaseAdd(index, value);
            }
        }



        protected override ConfigurationElement CreateNewElement()
        {
            return new bATRConfigurationTheme();
        }


        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((bATRConfigurationTheme)element).Name;
        }
    }
}
