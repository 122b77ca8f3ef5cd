/*
 * Models a watermarking project: a list of file items, an optional watermark, resize and export
 * settings, and the project file's location. Setters raise change notifications, and the item and
 * watermark setters also link children back to this project. WriteXml and ReadXml handle XML
 * persistence directly. The export directory is saved relative to the project file. A value read
 * from XML is held until a project file is known, then turned into a full path.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Dynamic;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Collections.ObjectModel;
using System.Drawing.Imaging;
using System.Globalization;
namespace Bellarix.WaterMarker.ProjectComponents
{
	public class Project : ProjectComponent
	{
		public const string DEFAULTEXTENSION = ".pwproj";
		/// <summary>
		/// Built once by the static constructor as a 32-character string.
		/// </summary>
		public static readonly string FILEHEADER;
		/// <summary>
		/// Fills a 32-space buffer and copies the title text in at offset 4. Positions 0 to 3 are
		/// then set to the code points 1, 0, 0, 0, so any title characters past position 31 would
		/// not fit.
		/// </summary>
		static Project()
		{
			String text = "Bellarix Watermark Project";
			char[] textBuilder = new String(' ', 32).ToCharArray();
			text.ToCharArray().CopyTo(textBuilder, 4);
			textBuilder[0] = Char.ConvertFromUtf32(1)[0];
			textBuilder[1] = Char.ConvertFromUtf32(0)[0];
			textBuilder[2] = Char.ConvertFromUtf32(0)[0];
			textBuilder[3] = Char.ConvertFromUtf32(0)[0];

			FILEHEADER = new string(textBuilder);
		}
		/// <summary>
		/// The default project file is a localized "new project" name plus DEFAULTEXTENSION in the
		/// user's Personal folder. No relative export directory is pending yet, so setting it
		/// resolves nothing.
		/// </summary>
		public Project()
		{
			Items = new ObservableCollection<FileItem>();
			ProjectFile = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Localization.CommonResources.NewProject + DEFAULTEXTENSION));
		}
		private ObservableCollection<FileItem> items;

		public ObservableCollection<FileItem> Items
		{
			get { return items; }
			// Moves the CollectionChanged subscription from the old collection to the new one.
			// Every item already in the assigned collection gets this project as its parent.
			set
			{
				if (items != value)
				{
					if (items != null)
					{
						items.CollectionChanged -= items_CollectionChanged;
					}
					items = value;
					if (items != null)
					{
						items.CollectionChanged += items_CollectionChanged;
					}
					RaisePropertyChanged("Items");
					if (items != null)
					{
						foreach (FileItem item in items)
						{
							item.ParentProject = this;
						}
					}
				}
			}
		}

		/// <summary>
		/// Detaches removed items and attaches added ones. It then renumbers every item from 1 in
		/// collection order. For example, removing the second of three items leaves the other two
		/// with ImageIndex 1 and 2.
		/// </summary>
		private void items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.OldItems != null)
			{
				foreach (FileItem oldItem in e.OldItems)
				{
					oldItem.PropertyChanged -= item_PropertyChanged;
				}
			}
			if (e.NewItems != null)
			{
				foreach (FileItem newItem in e.NewItems)
				{
					newItem.ParentProject = this;
					newItem.PropertyChanged += item_PropertyChanged;
				}
			}
			var snapshot = new FileItem[items.Count];
			if (snapshot.Length > 0)
			{
				items.CopyTo(snapshot, 0);
			}
			for (int i = 0; i < snapshot.Length; i++)
			{
				snapshot[i].ImageIndex = i + 1;
			}
		}

		private void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{

		}
		private Watermark watermark;

		public Watermark Watermark
		{
			get { return watermark; }
			// The old watermark is unsubscribed before the field is replaced, so a detached
			// watermark no longer reaches this project.
			set
			{
				if (watermark != value)
				{
					if (watermark != null)
					{
						watermark.PropertyChanged -= watermark_PropertyChanged;
					}
					watermark = value;
					if (watermark != null)
					{
						watermark.ParentProject = this;
					}
					if (watermark != null)
					{
						watermark.PropertyChanged += watermark_PropertyChanged;
					}
					RaisePropertyChanged("Watermark");
				}
			}
		}

		private void watermark_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{

		}
		private Size? resizeSize;

		/// <summary>
		/// Null means no resize size is stored; WriteXml then writes an empty attribute.
		/// </summary>
		public Size? ResizeSize
		{
			get { return resizeSize; }
			set
			{
				if (resizeSize != value)
				{
					resizeSize = value;
					RaisePropertyChanged("ResizeSize");
				}
			}
		}
		private bool adjustToOrientation;

		public bool AdjustToOrientation
		{
			get { return adjustToOrientation; }
			set
			{
				if (adjustToOrientation != value)
				{
					adjustToOrientation = value;
					RaisePropertyChanged("AdjustToOrientation");
				}
			}
		}
		private bool keepAspectRatio = true;

		public bool KeepAspectRatio
		{
			get { return keepAspectRatio; }
			set
			{
				if (keepAspectRatio != value)
				{
					keepAspectRatio = value;
					RaisePropertyChanged("KeepAspectRatio");
				}
			}
		}
		private FileInfo projectFile;

		public FileInfo ProjectFile
		{
			get { return projectFile; }
			// ProjectName is derived from ProjectFile, so it is announced too. Resolving
			// afterwards applies any export directory that was read from XML before the project
			// file was known.
			set
			{
				if (projectFile != value)
				{
					projectFile = value;
					RaisePropertyChanged("ProjectFile");
					RaisePropertyChanged("ProjectName");
					ResolveExportDirectory();
				}
			}
		}
		/// <summary>
		/// Export directory as read from XML, relative to the project file's folder. It is kept
		/// until a project file exists and is cleared once resolved, so it is applied only once.
		/// </summary>
		private string relativeExportDirectory;

		/// <summary>
		/// "." maps to the project file's own folder; any other value is combined with it. For
		/// example, "out" becomes the project folder followed by "out".
		/// </summary>
		private void ResolveExportDirectory()
		{
			if (ProjectFile != null && !String.IsNullOrEmpty(relativeExportDirectory))
			{
				if (relativeExportDirectory == ".")
				{
					ExportDirectory = Path.GetDirectoryName(ProjectFile.FullName);
				}
				else
				{
					ExportDirectory = Path.Combine(Path.GetDirectoryName(ProjectFile.FullName), relativeExportDirectory);
				}
				relativeExportDirectory = null;
			}
		}
		/// <summary>
		/// Attributes are written before any child element, because an XmlWriter cannot add
		/// attributes after element content starts. A 800 by 600 size is written with invariant
		/// culture as "800, 600".
		/// </summary>
		public override void WriteXml(XmlWriter writer)
		{
			base.WriteXml(writer);
			writer.WriteAttributeString("ResizeSize", ResizeSize.HasValue ? String.Format(CultureInfo.InvariantCulture, "{0}, {1}", ResizeSize.Value.Width, ResizeSize.Value.Height) : String.Empty);
			writer.WriteAttributeString("AdjustToOrientation", AdjustToOrientation.ToString());
			writer.WriteAttributeString("KeepAspectRatio", KeepAspectRatio.ToString());
			writer.WriteAttributeString("ExportDirectory", !String.IsNullOrEmpty(ExportDirectory) ? MakePathRelative(ProjectFile.FullName, ExportDirectory, true) : "");
			// Only an ImageFormat value is stored, by its Guid; any other value is written as an
			// empty string.
			writer.WriteAttributeString("ExportImageFormat", ExportImageFormat is ImageFormat ? ((ImageFormat)ExportImageFormat).Guid.ToString() : String.Empty);
			if (this.Watermark != null)
			{
				var serializer = new XmlSerializer(typeof(Watermark));
				serializer.Serialize(writer, Watermark);
			}
			// When SaveFiles is false, the file list is left out and only the settings and
			// watermark are saved.
			if (Items != null && SaveFiles)
			{
				writer.WriteStartElement("Items");
				foreach (FileItem item in Items)
				{
					XmlSerializer serializer = new XmlSerializer(typeof(FileItem));
					serializer.Serialize(writer, item);
				}
				writer.WriteEndElement();
			}
		}
		private bool saveFiles = true;
		public bool SaveFiles
		{
			get { return saveFiles; }
			set { saveFiles = value; }
		}
		/// <summary>
		/// Clears the backing field without notification before the base class reads. Settings are
		/// assigned straight to fields, so they raise no change events.
		/// </summary>
		public override void ReadXml(XmlReader reader)
		{
			projectFile = null;
			base.ReadXml(reader);
			if (reader.MoveToAttribute("AdjustToOrientation"))
			{
				if (!bool.TryParse(reader.Value, out adjustToOrientation))
				{
					adjustToOrientation = false;
				}
			}
			if (reader.MoveToAttribute("ResizeSize") && !String.IsNullOrEmpty(reader.Value))
			{
				// Reading "800, 600" splits into "800" and " 600". Int32.TryParse accepts the
				// leading space, giving a size of 800 by 600.
				var values = reader.Value.Split(new char[] { ',' });
				int width = 0;
				int height = 0;
				if (Int32.TryParse(values[0], out width) && Int32.TryParse(values[1], out height))
				{
					resizeSize = new Size(width, height);
				}
				else
				{
					resizeSize = null;
				}
			}
			if (reader.MoveToAttribute("ExportDirectory") && !String.IsNullOrEmpty(reader.Value))
			{
				relativeExportDirectory = reader.Value;
			}
			if (reader.MoveToAttribute("ExportImageFormat") && !String.IsNullOrEmpty(reader.Value))
			{
				// The Guid is compared with five built-in formats. An unmatched Guid leaves
				// ExportImageFormat unchanged.
				var exportImageFormatGuid = new Guid(reader.Value);
				if (exportImageFormatGuid == ImageFormat.Bmp.Guid)
				{
					ExportImageFormat = ImageFormat.Bmp;
				}
				else if (exportImageFormatGuid == ImageFormat.Jpeg.Guid)
				{
					ExportImageFormat = ImageFormat.Jpeg;
				}
				else if (exportImageFormatGuid == ImageFormat.Png.Guid)
				{
					ExportImageFormat = ImageFormat.Png;
				}
				else if (exportImageFormatGuid == ImageFormat.Tiff.Guid)
				{
					ExportImageFormat = ImageFormat.Tiff;
				}
				else if (exportImageFormatGuid == ImageFormat.Gif.Guid)
				{
					ExportImageFormat = ImageFormat.Gif;
				}
			}
			if (reader.MoveToAttribute("KeepAspectRatio"))
			{
				if (!bool.TryParse(reader.Value, out keepAspectRatio))
				{
					keepAspectRatio = false;
				}
			}
			// Returns from the attributes to the element so the loop can read its child elements.
			reader.MoveToElement();
			while (reader.Read())
			{
				if (reader.NodeType == XmlNodeType.Element)
				{
					if (reader.Name == "Watermark")
					{
						var serializer = new XmlSerializer(typeof(Watermark));
						Watermark = (Watermark)serializer.Deserialize(reader);
					}
					else if (reader.Name == "Items")
					{
						if (reader.ReadToDescendant("FileItem"))
						{
							do
							{
								XmlSerializer serializer = new XmlSerializer(typeof(FileItem));
								FileItem item = (FileItem)serializer.Deserialize(reader);
								// Adding to the existing collection fires CollectionChanged, which
								// sets ParentProject and ImageIndex for the loaded item.
								Items.Add(item);
							} while (reader.ReadToFollowing("FileItem"));
						}
					}
				}
			}
			// If no project file is known yet, the relative directory stays pending until
			// ProjectFile is set.
			ResolveExportDirectory();
		}
		public string ProjectName
		{
			get
			{
				// With no project file, a fixed English name is returned.
				if (ProjectFile == null)
				{
					return "New project";
				}
				return Path.GetFileNameWithoutExtension(ProjectFile.FullName);
			}
		}
		private string exportDirectory;

		public string ExportDirectory
		{
			get { return exportDirectory; }
			set
			{
				if (exportDirectory != value)
				{
					exportDirectory = value;
					RaisePropertyChanged("ExportDirectory");
				}
			}
		}
		private object exportImageFormat;

		/// <summary>
		/// Typed as object, so any value can be assigned, but only ImageFormat values are saved or
		/// restored.
		/// </summary>
		public object ExportImageFormat
		{
			get { return exportImageFormat; }
			set
			{
				if (exportImageFormat != value)
				{
					exportImageFormat = value;
					RaisePropertyChanged("ExportImageFormat");
				}
			}
		}
	}

}
