using System;
using System.Collections;
using System.Windows;
using System.Windows.Data;
namespace Bellarix.WaterMarker.Converters {
    /// <summary>Конвертер, позволяющий установить видимость элемента управления
    /// в зависимости от того, содержит ли коллекция элементы или нет.</summary>
    public class CollectionIsEmptyToVisibilityConverter : IValueConverter {
        #region IValueConverter Members

        /// <summary>Конвертирует значение, которое направляется от привязывающегося объекта к целевому объекту.</summary>
        /// <returns>В случае успешного выполнения возвращает объект типа <see cref="Visibility" />, либо <see cref="Nullable" />(<c>bool</c>), если тип целевого объекта <see cref="Nullable" />(<see cref="Visibility" />). В случае невыполнения возвращает null.</returns>
        /// <param name="value">Привязываемое значение.</param>
        /// <param name="targetType">Тип свойства привязки.</param>
        /// <param name="parameter">Необязательное привязываемое параметра.</param>
        /// <param name="culture">Язык и региональные параметры, используемые в преобразователе.</param>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // Only Visibility or nullable Visibility targets are accepted. Any other target type
            // throws instead of returning a value.
            if(targetType != typeof(Visibility) && targetType != typeof(Nullable<Visibility>)) {
                throw new NotSupportedException();
            }
            bool isVisible = false;
            // A null value, or one that is not an ICollection, counts as empty and gives Collapsed
            // unless inverted.
            if(value is ICollection) {
                isVisible = ((ICollection) value).Count > 0;
            }
            // The parameter "inverted", compared ignoring case, flips the result so the element
            // shows only when the collection is empty.
            if(!String.IsNullOrEmpty(parameter as String) && String.Equals("inverted", parameter as String, StringComparison.OrdinalIgnoreCase)) {
                isVisible = !isVisible;
            }
            return (isVisible ? Visibility.Visible : Visibility.Collapsed);
        }

        /// <summary>Конвертирует значение, которое направляется в привязывающейся объект.</summary>
        /// <returns>В случае успешного выполнения возвращает объект, сконвертированный из целевого значения. В случае невыполнения возвращает null.</returns>
        /// <param name="value">Значение, передаваемое привязанным целевым объектом.</param>
        /// <param name="targetType">Тип, в котором происходит конвертирование.</param>
        /// <param name="parameter">Необязательное привязываемое параметра.</param>
        /// <param name="culture">Язык и региональные параметры, используемые в преобразователе.</param>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // Conversion is one-way, so binding back always throws.
            throw new NotSupportedException();
        }
        #endregion
    }
}
