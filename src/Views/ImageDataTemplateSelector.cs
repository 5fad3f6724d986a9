using System.Windows;
using System.Windows.Controls;

namespace FidoKeyManager.Views
{
    /// <summary>
    /// Selects a DataTemplate based on whether an image path is a PACK icon or PNG.
    /// </summary>
    public class ImageDataTemplateSelector : DataTemplateSelector
    {
        public required DataTemplate PackIconTemplate { get; set; }
        public required DataTemplate PngTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // A null item yields no template. Any item that is not a boxed bool throws
            // InvalidCastException when it is unboxed below.
            if (item == null)
                return null!;

            // false selects the pack icon template, true the PNG template
            if (!(bool)item)
                return PackIconTemplate;
            else
                return PngTemplate;
        }
    }
}
