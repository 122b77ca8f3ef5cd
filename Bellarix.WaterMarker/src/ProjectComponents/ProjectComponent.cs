/*
 * Base class for project components that notifies bound listeners of property changes and turns
 * absolute paths into paths relative to a base file's directory. Its XML members read and write
 * nothing and supply no schema, so subclasses that keep state override ReadXml and WriteXml.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Bellarix.WaterMarker.ProjectComponents
{
    public abstract class ProjectComponent : INotifyPropertyChanged, IXmlSerializable
    {
        protected void RaisePropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        /// <summary>
        /// Unlike the single-argument overload, this one reports a caller-chosen sender and skips
        /// OnPropertyChanged, so overrides of that method do not see these events.
        /// </summary>
        protected virtual void RaisePropertyChanged(object sender, string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(sender, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected string MakePathRelative(string basePath, string pathToRelative, bool relativeIsDirectory)
        {
            // Paths on different roots, such as C:\ and D:\, cannot be related, so pathToRelative
            // is returned unchanged.
            if (string.Equals(Path.GetPathRoot(basePath), Path.GetPathRoot(pathToRelative), StringComparison.OrdinalIgnoreCase))
            {
                // basePath is treated as a file, so only its directory is compared. The first part
                // keeps the drive, so "C:\a\b\p.xml" gives [C:, a, b].
                string[] baseParts = Path.GetDirectoryName(basePath).Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                string[] relativeParts = null;
                string fileName = null;
                if (relativeIsDirectory)
                {
                    relativeParts = pathToRelative.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                }
                else
                {
                    relativeParts = Path.GetDirectoryName(pathToRelative).Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    fileName = Path.GetFileName(pathToRelative);
                }
                int i = 0;
                // After the loop, i is the number of leading parts the two paths share, compared
                // without regard to case.
                for (i = 0; i < baseParts.Length && i < relativeParts.Length; ++i)
                {
                    if (!string.Equals(baseParts[i], relativeParts[i], StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }
                }
                string newRelative = string.Empty;
                // For example, base C:\a\b\p.xml and target C:\a\c\img.png give i=2, one "..\",
                // then "c\" and the file name, so the result is "..\c\img.png".
                for (int j = i; j < baseParts.Length; ++j)
                {
                    newRelative += @"..\";
                }
                for (int j = i; j < relativeParts.Length; ++j)
                {
                    // A backslash follows every part except the last directory part when no file
                    // name comes after it.
                    newRelative += relativeParts[j] + ((fileName != null || j < relativeParts.Length - 1) ? @"\" : string.Empty);
                }
                if (fileName != null)
                {
                    newRelative += fileName;
                }
                else if (string.IsNullOrEmpty(newRelative))
                {
                    // A directory equal to the base directory gives "." instead of an empty
                    // string.
                    newRelative = ".";
                }
                pathToRelative = newRelative;
            }
            return pathToRelative;
        }

        public virtual XmlSchema GetSchema()
        {
            return null;
        }

        public virtual void ReadXml(XmlReader reader)
        {
        }

        public virtual void WriteXml(XmlWriter writer)
        {
        }
    }
}
