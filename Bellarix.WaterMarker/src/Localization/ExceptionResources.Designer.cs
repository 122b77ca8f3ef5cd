namespace Bellarix.WaterMarker.Localization {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и пр.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class ExceptionResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ExceptionResources() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Bellarix.WaterMarker.Localization.ExceptionResources", typeof(ExceptionResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не удается создать каталог назначения при параллельном экспорте..
        /// </summary>
        internal static string ExportDirectoryCreationFailed {
            get {
                return ResourceManager.GetString("ExportDirectoryCreationFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Произошла ошибка доступа к выбранному каталогу..
        /// </summary>
        internal static string ExportDirectoryWriteException {
            get {
                return ResourceManager.GetString("ExportDirectoryWriteException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не удалось составить итоговое изображение..
        /// </summary>
        internal static string ImageCreatingException {
            get {
                return ResourceManager.GetString("ImageCreatingException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Указанный файл с изображением не существует..
        /// </summary>
        internal static string ImageFileNotFound {
            get {
                return ResourceManager.GetString("ImageFileNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не удалось загрузить изображение..
        /// </summary>
        internal static string ImageLoadException {
            get {
                return ResourceManager.GetString("ImageLoadException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не удалось сохранить изображение..
        /// </summary>
        internal static string ImageSaveException {
            get {
                return ResourceManager.GetString("ImageSaveException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на При открытии проекта возникла ошибка.&lt;br/&gt;&lt;br/&gt;Дополнительная информация:&lt;br/&gt;{0}.
        /// </summary>
        internal static string ProjectOpenException {
            get {
                return ResourceManager.GetString("ProjectOpenException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ошибка открытия проекта.
        /// </summary>
        internal static string ProjectOpenException_Title {
            get {
                return ResourceManager.GetString("ProjectOpenException_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на При сохранении проекта возникла ошибка.&lt;br/&gt;&lt;br/&gt;Дополнительная информация:&lt;br/&gt;{0}.
        /// </summary>
        internal static string ProjectSaveException {
            get {
                return ResourceManager.GetString("ProjectSaveException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ошибка сохранение проекта.
        /// </summary>
        internal static string ProjectSaveException_Title {
            get {
                return ResourceManager.GetString("ProjectSaveException_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на При сохранении произошла ошибка.&lt;br/&gt;&lt;br/&gt;Убедитесь, что у вас достаточно прав для записи требуемого каталога.
        ///Кроме того, сохранение проекта могло быть запрошено сразу несколькими запросами.
        ///&lt;br/&gt;&lt;br/&gt;Дополнительная информация:&lt;br/&gt;{0}.
        /// </summary>
        internal static string ProjectSaveUnhandlerException {
            get {
                return ResourceManager.GetString("ProjectSaveUnhandlerException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Файл, в который производится попытка сохранения, только для чтения..
        /// </summary>
        internal static string TargetFileReadOnlyException {
            get {
                return ResourceManager.GetString("TargetFileReadOnlyException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Водяной знак не может быть загружен. 
        ///Не задано что именно не так с водяным знаком..
        /// </summary>
        internal static string WatermarkLoadException {
            get {
                return ResourceManager.GetString("WatermarkLoadException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Для экспорта нужен задать водяной знак..
        /// </summary>
        internal static string WatermarkMissingException {
            get {
                return ResourceManager.GetString("WatermarkMissingException", resourceCulture);
            }
        }
    }
}
