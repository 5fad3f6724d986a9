/*
 * Attached properties tie text boxes to named input rules. Setting Rule hooks the box's change
 * event, and each change runs Validate, which picks a rule by name and may rewrite the text. A
 * rewritten text goes back into the box. An accepted password is copied into the Password attached
 * property, whose binding carries it to the view model, and values set by the view model come back
 * through OnPasswordChanged.
 */
using System.Windows;
using System.Windows.Controls;
using FidoKeyManager.ViewModels;

namespace FidoKeyManager.Views;

/// <summary>
/// Runs one of MainViewModel's input validators as the user types into a TextBox or PasswordBox, the
/// way FpEditView's TextChangeHandler does, and gives PasswordBox a bindable Password.
/// </summary>
public static class InputValidator
{
    /// <summary>
    /// The default is null; any change calls OnRuleChanged to hook the element's change event.
    /// </summary>
    public static readonly DependencyProperty RuleProperty = DependencyProperty.RegisterAttached(
        "Rule", typeof(string), typeof(InputValidator), new PropertyMetadata(null, OnRuleChanged));

    public static string? GetRule(DependencyObject element) => (string?)element.GetValue(RuleProperty);

    public static void SetRule(DependencyObject element, string? value) => element.SetValue(RuleProperty, value);

    /// <summary>
    /// It binds two-way by default, so a binding on a PasswordBox needs no Mode.
    /// </summary>
    public static readonly DependencyProperty PasswordProperty = DependencyProperty.RegisterAttached(
        "Password", typeof(string), typeof(InputValidator),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

    public static string GetPassword(DependencyObject element) => (string)element.GetValue(PasswordProperty);

    public static void SetPassword(DependencyObject element, string value) => element.SetValue(PasswordProperty, value);

    private static void OnRuleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TextBox textBox)
        {
            // Removing before adding leaves a single handler even when Rule is set more than once.
            textBox.TextChanged -= TextBox_TextChanged;
            textBox.TextChanged += TextBox_TextChanged;
        }
        else if (d is PasswordBox passwordBox)
        {
            passwordBox.PasswordChanged -= PasswordBox_PasswordChanged;
            passwordBox.PasswordChanged += PasswordBox_PasswordChanged;
        }
    }

    /// <summary>
    /// Puts a value the view model sets, such as a PIN cleared on leaving a page, into the box.
    /// </summary>
    private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The comparison ends the round trip: setting Password raises PasswordChanged, whose
        // SetPassword calls back here with an equal value and changes nothing.
        var value = (string?)e.NewValue ?? "";
        if (d is PasswordBox box && box.Password != value)
            box.Password = value;
    }

    private static void TextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var box = (TextBox)sender;
        var text = box.Text;
        // Assigning the rewritten text raises TextChanged again, which validates it once more.
        if (!Validate(box, ref text))
        {
            box.Text = text;
            // After a rewrite the caret goes to the end of the text.
            box.Select(text.Length, 0);
        }
    }

    private static void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        var text = box.Password;
        // A rewritten password goes into the box and raises PasswordChanged again; only text that
        // passes validation reaches SetPassword and the binding.
        if (!Validate(box, ref text))
            box.Password = text;
        else
            SetPassword(box, text);
    }

    private static bool Validate(FrameworkElement box, ref string text)
    {
        // Without a MainViewModel as DataContext, every input is accepted unchanged.
        if (box.DataContext is not MainViewModel vm)
            return true;

        // The first three rules are static and the last two need the view model instance; a null
        // or unknown name accepts the text.
        switch (GetRule(box))
        {
            case "Pin":
                return MainViewModel.ValidatePinValue(ref text);
            case "OtpKey":
                return MainViewModel.ValidateOtpKeyValue(ref text);
            case "OtpName":
                return MainViewModel.ValidateOtpNameValue(ref text);
            case "PkiTokenName":
                return vm.ValidatePkiTokenNameValue(ref text);
            case "PkiDefaultPin":
                return vm.ValidatePkiDefaultPin(ref text);
            default:
                return true;
        }
    }
}
