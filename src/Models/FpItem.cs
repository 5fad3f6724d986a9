/*
 * Wraps one fingerprint template for a checkable list; the name and check state notify bindings
 * when set, while the template id stays fixed.
 */
using FidoKeyManager.Components;
using FidoKeyManager.Fido;

namespace FidoKeyManager.Models;

public class FpItem : BaseClassPropertyChanged
{
    private bool _isChecked;
    private string _templateFriendlyName;

    public byte[] TemplateId { get; }

    public string TemplateFriendlyName
    {
        get => _templateFriendlyName;
        set
        {
            _templateFriendlyName = value;
            OnPropertyChanged();
        }
    }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            _isChecked = value;
            OnPropertyChanged();
        }
    }

    public FpItem(TemplateInfo templateInfo)
    {
        TemplateId = templateInfo.templateId;
        // A null friendly name becomes empty, so bindings never get null.
        _templateFriendlyName = templateInfo.templateFriendlyName ?? "";
    }
}
