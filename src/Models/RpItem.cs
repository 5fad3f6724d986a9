/*
 * Flattens a relying party and one of its credentials into a selectable list row. The id hash and
 * credential id become hex text, while UserId keeps the raw bytes.
 */
using System;
using FidoKeyManager.Components;
using FidoKeyManager.Fido;

namespace FidoKeyManager.Models;

public class RpItem : BaseClassPropertyChanged
{
    private bool _isChecked;
    public string Id { get; set; }
    public string Name { get; set; }
    public string IdHash { get; set; }
    public byte[] UserId { get; set; }
    public string UserName { get; set; }
    public string CredentialId { get; set; }
    public string CredType { get; set; }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            _isChecked = value;
            OnPropertyChanged("IsChecked");
        }
    }

    public RpItem(RpInfo rpInfo, CredentialInfo credentialInfo)
    {
        Id = rpInfo.id;
        Name = rpInfo.name;
        // BitConverter gives uppercase hex with dashes, such as "AB-01", and removing the dashes
        // leaves "AB01".
        IdHash = BitConverter.ToString(rpInfo.idHash).Replace("-", string.Empty);
        // The constructor reads userEntity and publicKeyCredentialDescriptor without null checks,
        // so both must be set on the CredentialInfo passed in.
        UserId = credentialInfo.userEntity.id;
        UserName = credentialInfo.userEntity.name;
        CredentialId = BitConverter.ToString(credentialInfo.publicKeyCredentialDescriptor.id)
            .Replace("-", string.Empty);
        CredType = credentialInfo.publicKeyCredentialDescriptor.type;
    }
}
