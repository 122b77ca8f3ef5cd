using System;
using System.Linq;
using System.Reflection;
using System.Resources;
using Bellarix.WaterMarker.Controls;
using Xunit;

namespace Bellarix.Tests
{
    public class ResourcesTests
    {
        [Fact]
        public void EveryLocalizedStringOfTheProgramIsThere()
        {
            Type[] types;
            try
            {
                types = typeof(HSBA).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // The WPF types don't load under Mono; the resource classes do.
                types = e.Types.Where(t => t != null).ToArray();
            }
            var resourceClasses = types.Where(t => t.Namespace == "Bellarix.WaterMarker.Localization" && t.Name.EndsWith("Resources")).ToList();
            Assert.Equal(9, resourceClasses.Count);
            foreach (Type resourceClass in resourceClasses)
            {
                // Read from the manifest resource that the class's ResourceManager asks for: Mono's
                // ResourceManager reads the assembly's attributes, and its WPF ThemeInfo doesn't
                // load here.
                var stream = resourceClass.Assembly.GetManifestResourceStream("Bellarix.WaterMarker.Localization." + resourceClass.Name + ".resources");
                Assert.True(stream != null, resourceClass.Name + " is not embedded");
                using (var resources = new ResourceSet(stream))
                {
                    foreach (PropertyInfo property in resourceClass.GetProperties(BindingFlags.Static | BindingFlags.NonPublic).Where(p => p.PropertyType == typeof(string)))
                    {
                        Assert.True(resources.GetString(property.Name) != null, resourceClass.Name + "." + property.Name + " is missing");
                    }
                }
            }
        }
    }
}
