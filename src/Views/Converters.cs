/*
 * Provides the WPF value converters and code-behind for the fingerprint and device views.
 * FingerprintResultToBrushConverter turns an enrollment result, given as an enum or a string, into
 * a brush. It looks first in the application's merged dictionaries, then in a FrameworkElement
 * passed as the converter parameter, and otherwise returns a fallback brush. The edit and list
 * views adjust text-box and list-box input handling. DeviceItemStatusConverter builds a status
 * line from four bound values, and DeviceImageConverter maps a device type to a pack URI for its
 * image.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using FidoKeyManager.Components;
using FidoKeyManager.Models;
using FidoKeyManager.ViewModels;
using DeviceType = FidoKeyManager.Models.DeviceType;

namespace FidoKeyManager.Views
{
   /// <summary>
   /// Builds the resource key as prefix plus suffix, so with the defaults a Bad result looks up
   /// "FingerprintBadBrush".
   /// </summary>
   public class FingerprintResultToBrushConverter : IValueConverter
   {
      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         if (value is null)
         {
            return FallbackBrush;
         }

         string resourceKey;

         switch (value)
         {
            case FingerprintEnrollmentResult fpResult:
               switch (fpResult)
               {
                  case FingerprintEnrollmentResult.Good:
                     resourceKey = ResourceKeyPrefix + ResourceKeySuffixGood;
                     break;

                  case FingerprintEnrollmentResult.Bad:
                     resourceKey = ResourceKeyPrefix + ResourceKeySuffixBad;
                     break;

                  case FingerprintEnrollmentResult.Processing:
                     resourceKey = ResourceKeyPrefix + ResourceKeySuffixProcessing;
                     break;
                  // Enum values with no matching case, such as a value cast from an undefined
                  // number, get the fallback brush.
                  default:
                     return FallbackBrush;
               }
               break;
            // Any other value is turned into text and parsed case-insensitively, so "processing"
            // becomes Processing and is converted through the enum branch by one recursive call.
            // Numeric text such as "7" also parses, and then reaches the enum branch's default
            // case.
            default:
               var strValue = value.ToString()!;
               if (Enum.TryParse(typeof(FingerprintEnrollmentResult), strValue, ignoreCase: true, out var enumValue) && enumValue is FingerprintEnrollmentResult parsedResult)
               {
                  return Convert(parsedResult, targetType, parameter, culture);
               }
               else
               {
                  return FallbackBrush;
               }
		   }

		   // The first merged dictionary holding the key wins. An entry there that is not a
		   // SolidColorBrush returns the fallback instead of continuing the search.
		   if (Application.Current?.Resources?.MergedDictionaries is not null)
		   {
				foreach (var mergedDictionary in Application.Current.Resources.MergedDictionaries)
				{
					if (mergedDictionary.Contains(resourceKey))
						return mergedDictionary[resourceKey] as SolidColorBrush ?? FallbackBrush;
				}
			}
			// The element-level lookup only happens when no merged dictionary had the key and the
			// binding passed a FrameworkElement as ConverterParameter.
			if (parameter is not FrameworkElement parentElement)
         {
            return FallbackBrush;
         }

         if (parentElement.Resources.Contains(resourceKey))
         {
            return parentElement.Resources[resourceKey] as SolidColorBrush ?? FallbackBrush;
         }

         return FallbackBrush;
      }

      /// <summary>
      /// Conversion is one-way only.
      /// </summary>
      public object? ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         throw new NotSupportedException();
      }

      public string ResourceKeyPrefix { get; set; } = "Fingerprint";

      public string ResourceKeySuffixGood { get; set; } = "GoodBrush";

      public string ResourceKeySuffixBad { get; set; } = "BadBrush";

      public string ResourceKeySuffixProcessing { get; set; } = "ProcessingBrush";

      /// <summary>
      /// Every failure path returns this same instance unless the property is replaced, for example
      /// from XAML.
      /// </summary>
      public SolidColorBrush FallbackBrush { get; set; } = new SolidColorBrush();
   }
}

namespace FidoKeyManager.Views
{
    public partial class FpDeleteView : System.Windows.Controls.UserControl
    {
        public FpDeleteView()
        {
            InitializeComponent();
        }
    }
}

namespace FidoKeyManager.Views
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using FidoKeyManager.ViewModels;
    using System.Windows.Media.Animation;

    public partial class FpEditView : System.Windows.Controls.UserControl
    {
        public FpEditView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Does nothing unless the DataContext is a MainViewModel. The validator receives the name
        /// by reference, and a false result means it has rewritten it.
        /// </summary>
        private void TextChangeHandler(object sender, RoutedEventArgs e)
        {
           var dataContext = DataContext as MainViewModel;

           if (dataContext is not null)
           {
               var textBox = sender as System.Windows.Controls.TextBox;
               var newName = textBox?.Text;
               if (newName is null || textBox is null)
                  return;

               if (!dataContext.ValidateTemplateFriendlyNameValue(ref newName)) // Manage the invalid char by limit the behavior on text box control
               {
                  // Writing the corrected text back would otherwise leave the caret where it was,
                  // so it is moved to the end so that typing continues after the text.
                  textBox.Text = newName;
                  textBox.Select(textBox.Text.Length, 0);
               }
           }
        }

        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var textbox = (System.Windows.Controls.TextBox)sender;
            textbox.SelectAll();
        }

        /// <summary>
        /// On the first click into an unfocused box, the click is marked handled so it cannot place
        /// the caret and undo the select-all from focusing. Later clicks behave normally.
        /// </summary>
        private void TextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var textBox = (System.Windows.Controls.TextBox)sender;
            if (!textBox.IsKeyboardFocusWithin)
            {
               e.Handled = true;
               textBox.Focus();
               textBox.SelectAll();
            }
        }
   }
}

namespace FidoKeyManager.Views
{

    public partial class FpItemView : System.Windows.Controls.UserControl
    {
        public FpItemView()
        {
            InitializeComponent();
        }
    }
}

namespace FidoKeyManager.Views
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using FidoKeyManager.ViewModels;

    public partial class FpListView : System.Windows.Controls.UserControl
    {
        public FpListView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Marks the wheel event handled on the list and raises a copy on the list's parent, so an
        /// enclosing scroll container scrolls instead of the list. If the parent is not a
        /// UIElement, the scroll is dropped.
        /// </summary>
        public void ListBox_PreviewMouseWheel(object sender,  MouseWheelEventArgs e)
        {
            if (!e.Handled)
            {
                e.Handled = true;
                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp , e.Delta);
                eventArg.RoutedEvent = MouseWheelEvent;
                eventArg.Source = sender;
                (((Control)sender).Parent as UIElement)?.RaiseEvent(eventArg);
            }
        }

        private void ListBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // ContainerFromElement gives null when the click landed on empty list space rather
            // than inside an item, and that case clears the selection.
            var item = ItemsControl.ContainerFromElement(lsbFpList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item == null)
            {
                lsbFpList.SelectedItem = null; 
            }
        }
   }
}

namespace FidoKeyManager.Views
{
   using FidoKeyManager.ViewModels;

   public partial class HomeView : System.Windows.Controls.UserControl
    {
        public HomeView()
        {
            InitializeComponent();
        }
    }
}

namespace FidoKeyManager.Views
{

   /// <summary>
   /// Expects four values in order: a label, the PIN-set flag, the retry count and the
   /// credential-management flag. The flags are compared as text, so a bool true matches through
   /// its "True" string.
   /// </summary>
   public class DeviceItemStatusConverter : System.Windows.Data.IMultiValueConverter
   {
      public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
      {
         var result = values[0].ToString() + ": ";
         var isPinSet = values[1].ToString();
         var retriesLeft = values[2].ToString();
         var isSupportCredMgt = values[3].ToString();

         if ((isPinSet != null) && (retriesLeft != null) && (isSupportCredMgt != null))
         {
            result += ((isPinSet == "True") ? Properties.Resources.PINIsSet : Properties.Resources.PINIsNotSet);

            if (isPinSet == "True")
            {
               // The RetriesLeft resource is split on '_' around the count and must contain an
               // underscore for retries[1] to exist. With values {"Key", true, 8, false}, the
               // result is "Key: " plus PINIsSet plus the joined text before the underscore, "8"
               // and the text after it.
               var retries = Properties.Resources.RetriesLeft.Split('_');
               result += Utils.JoinWords(",", retries[0], retriesLeft, retries[1]);

            }
            if (isSupportCredMgt == "True")
            {
               result += Utils.JoinWords(",", Properties.Resources.SupportCredentialManagement);
            }

         }

         return result;
      }

      public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
      {
         throw new NotSupportedException();
      }
   }

   [ValueConversion(typeof(object), typeof(string))]
   public class DeviceImageConverter : System.Windows.Data.IValueConverter
   {
      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         var imagePath = "";

         if (value != null && value is DeviceType)
         {
            string resource = value switch
            {
               DeviceType.PocketKey => "PocketKey.png",
               DeviceType.PocketKeyNFC => "PocketKeyNFC.png",
               DeviceType.PocketKeyPlus => "PocketKeyPlus.png",
               DeviceType.PocketKeyPlus2 => "PocketKeyPlus2.png",
               DeviceType.PocketKeyPlusBio => "PocketKeyPlusBio.png",
               _ => "PocketKey.png"
            };
            imagePath = "pack://application:,,,/Resources/" + resource;
         }
         return imagePath;
      }
      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         throw new NotSupportedException();
      }
   }
}
