/*
 * Display model for one PKCS#11 slot. The constructor and Update both read the token info through
 * RalnonoPki and copy it into properties. When no token info is returned, every value is blank or
 * zero and IsValid is false. Label, Firmware and Model raise change notices; the other properties
 * do not.
 */
using FidoKeyManager.Components;
using FidoKeyManager.Properties;
using Net.Pkcs11Interop.HighLevelAPI;
using FidoKeyManager.Pki;

namespace FidoKeyManager.Models;

public class PkiItem : BaseClassPropertyChanged
{
    public ISlot Slot { get; set; }
    public string SerialNumber { get; set; }
    public ulong MinPinLen { get; set; }
    public ulong MaxPinLen { get; set; }

    private string _label = "";

    public string Label
    {
        // The stored label stays raw, so setting an empty string makes reads return the BlankToken
        // resource instead.
        get => _label.Length == 0 ? Resources.BlankToken : _label;
        set
        {
            _label = value;
            OnPropertyChanged("Label");
        }
    }

    private string _firmware = "";

    public string Firmware
    {
        get => _firmware;
        set
        {
            _firmware = value;
            OnPropertyChanged("Firmware");
        }
    }

    private string _model = "";

    public string Model
    {
        get => _model;
        set
        {
            _model = value;
            OnPropertyChanged("Model");
        }
    }


    public bool IsValid { get; set; }

    /// <summary>
    /// The tuple is positional, and several members share a type. Swapping two strings or two
    /// ulongs here or in the deconstruction still compiles but puts values in the wrong properties.
    /// </summary>
    private static (ISlot, ulong, ulong, string, string, string, string, bool) ReadValues(ISlot slot)
    {
        ulong minPinLen = 0;
        ulong maxPinLen = 0;
        var label = "";
        var firmware = "";
        var serialNumber = "";
        var model = "";
        var isValid = false;

        // A null result leaves the defaults above in place and IsValid false.
        var tokenInfo = RalnonoPki.GetTokenInfo(slot);
        if (tokenInfo != null)
        {
            minPinLen = tokenInfo.Value.MinPinLen;
            maxPinLen = tokenInfo.Value.MaxPinLen;
            label = RalnonoPki.GetLabel(tokenInfo.Value);
            firmware = RalnonoPki.GetFirmwareVersion(tokenInfo.Value);
            serialNumber = RalnonoPki.GetSerialNumber(tokenInfo.Value);
            model = RalnonoPki.GetModel(tokenInfo.Value);
            isValid = true;
        }

        return (slot, minPinLen, maxPinLen, label, firmware, serialNumber, model, isValid);
    }

    /// <summary>
    /// The constructor and Update assign the same fields from ReadValues. Keep the two in step when
    /// adding a field.
    /// </summary>
    public PkiItem(ISlot slot)
    {
        var (sourceSlot, minPinLen, maxPinLen, label, firmware, serialNumber, model, isValid) = ReadValues(slot);
        Slot = sourceSlot;
        MinPinLen = minPinLen;
        MaxPinLen = maxPinLen;
        Label = label;
        Firmware = firmware;
        SerialNumber = serialNumber;
        Model = model;
        IsValid = isValid;
    }

    /// <summary>
    /// Only Label, Firmware and Model notify bindings here. New values for Slot, SerialNumber, the
    /// PIN lengths and IsValid reach the UI only when it reads them again.
    /// </summary>
    public void Update(ISlot slot)
    {
        var (sourceSlot, minPinLen, maxPinLen, label, firmware, serialNumber, model, isValid) = ReadValues(slot);
        Slot = sourceSlot;
        MinPinLen = minPinLen;
        MaxPinLen = maxPinLen;
        Label = label;
        Firmware = firmware;
        SerialNumber = serialNumber;
        Model = model;
        IsValid = isValid;
    }
}
