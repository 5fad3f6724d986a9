/*
 * Decodes the CBOR maps that the authenticator returns for credential-management requests into
 * outputs supplied by the caller. Each parser decodes with the CTAP2 canonical options and walks
 * the top-level entries. It matches each key by its ToString form, so integer key 3 compares as
 * "3", and it ignores keys it does not know. Any exception makes a parser return false. The
 * enumeration parsers add at most one entry per response to the caller's list. The ref total keeps
 * its incoming value on responses that lack the count, so one variable carries the count from a
 * Begin response through its get-next responses.
 */
using COSE;
using PeterO.Cbor;
using System;
using System.Collections.Generic;

namespace FidoKeyManager.Fido
{
    /// <summary>
    /// https://fidoalliance.org/specs/fido-v2.1-rd-20191217/fido-client-to-authenticator-protocol-v2.1-rd-20191217.html#authenticatorcredentialmanagement
    /// </summary>
    public class CredentialManagementResponse
    {
        /// <summary>
        /// Returns true only when both key 1, the existing count, and key 2, the remaining count,
        /// were read. A ref value can already be overwritten when false is returned, for example
        /// when key 1 converts but key 2 does not.
        /// </summary>
        public static bool ParseCborGetCredsMetaData(byte[] data, ref uint existingResidentCredentialsCount, ref uint maxPossibleRemainingResidentCredentialsCount)
        {
            try
            {
                CBORObject map = CBORObject.DecodeFromBytes(data, CBOREncodeOptions.DefaultCtap2Canonical);

                // Counts the recognized keys, so a true result requires both key 1 and key 2 to
                // have been found.
                int total = 0;

                foreach (KeyValuePair<CBORObject, CBORObject> pair in map.Entries)
                {
                    switch (pair.Key.ToString())
                    {
                        case "1":
                            // ToUInt32Checked throws when the value does not fit in a uint, for
                            // example a negative count, which sends control to the catch and
                            // returns false.
                            existingResidentCredentialsCount = pair.Value.AsNumber().ToUInt32Checked();
                            total++;
                            break;
                        case "2":
                            maxPossibleRemainingResidentCredentialsCount = pair.Value.AsNumber().ToUInt32Checked();
                            total++;
                            break;
                    }
                }

                return total == 2;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Parses one RP entry: key 3 is the RP map with "id" and "name", key 4 the RP ID hash, and
        /// key 5 the total RP count. The entry is added only when total is positive after parsing.
        /// Example: a Begin response sets total to 3 and adds the first RP, and a later response
        /// without key 5 keeps 3 and adds the second.
        /// </summary>
        public static bool ParseCborEnumerateRps(byte[] data, List<RpInfo> rpInfoList, ref int total)
        {
            try
            {
                CBORObject map = CBORObject.DecodeFromBytes(data, CBOREncodeOptions.DefaultCtap2Canonical);

                // A fresh RpInfo is created on each call, so each response yields at most one list
                // entry.
                RpInfo rpInfo = new RpInfo();

                foreach (KeyValuePair<CBORObject, CBORObject> pair in map.Entries)
                {
                    switch (pair.Key.ToString())
                    {
                        case "3":
                            {
                                CBORObject rpObj = pair.Value;

                                foreach (CBORObject key in rpObj.Keys)
                                {
                                    // AsString throws for a non-text key inside the RP map, which
                                    // ends the parse with false.
                                    switch (key.AsString())
                                    {
                                        case "id":
                                            // ToJSONString wraps a text value in quotes and Trim
                                            // removes them, but any escaping that the JSON form
                                            // applies stays in the result.
                                            rpInfo.id = rpObj[key].ToJSONString().Trim('\"');
                                            break;
                                        case "name":
                                            rpInfo.name = rpObj[key].ToJSONString().Trim('\"');
                                            break;
                                    }
                                }
                                break;
                            }

                        case "4":
                            // GetByteString throws when the value is not a byte string.
                            rpInfo.idHash = pair.Value.GetByteString();
                            break;
                        case "5":
                            total = pair.Value.AsNumber().ToInt32Checked();
                            break;
                    }
                }

                // When total is 0 or negative nothing is added, yet true is still returned. A
                // caller that passes 0 for a get-next response therefore gets true with an
                // unchanged list.
                if (total > 0) rpInfoList.Add(rpInfo);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Parses one credential: key 6 is the user entity, 7 the credential descriptor, 8 the
        /// public key as a COSE key map, 9 the total credential count and 10 the credProtect level.
        /// Unlike the RP parser, this one adds the entry on every successful parse regardless of
        /// total.
        /// </summary>
        public static bool ParseCborEnumerateCredentials(byte[] data, List<CredentialInfo> credentialInfoList, ref int total)
        {
            try
            {
                CBORObject map = CBORObject.DecodeFromBytes(data, CBOREncodeOptions.DefaultCtap2Canonical);

                CredentialInfo credentialInfo = new CredentialInfo();

                foreach (KeyValuePair<CBORObject, CBORObject> pair in map.Entries)
                {
                    switch (pair.Key.ToString())
                    {
                        case "6":
                            {
                                // User fields that the map lacks keep the empty defaults from the
                                // constructor.
                                CBORObject userEntity = pair.Value;

                                foreach (CBORObject key in userEntity.Keys)
                                {
                                    switch (key.AsString())
                                    {
                                        case "id":
                                            credentialInfo.userEntity.id = userEntity[key].GetByteString();
                                            break;
                                        case "name":
                                            credentialInfo.userEntity.name = userEntity[key].ToJSONString().Trim('\"');
                                            break;
                                        case "icon":
                                            credentialInfo.userEntity.icon = userEntity[key].ToJSONString().Trim('\"');
                                            break;
                                        case "displayName":
                                            credentialInfo.userEntity.displayName = userEntity[key].ToJSONString().Trim('\"');
                                            break;
                                    }
                                }
                                break;
                            }
                        case "7":
                            {
                                CBORObject publicKeyCredentialDescriptor = pair.Value;

                                foreach (CBORObject key in publicKeyCredentialDescriptor.Keys)
                                {
                                    switch (key.AsString())
                                    {
                                        case "id":
                                            credentialInfo.publicKeyCredentialDescriptor.id = publicKeyCredentialDescriptor[key].GetByteString();
                                            break;
                                        case "type":
                                            // The type is read with AsString, so it is taken as
                                            // is, without the quote trimming used for the user
                                            // fields.
                                            credentialInfo.publicKeyCredentialDescriptor.type = publicKeyCredentialDescriptor[key].AsString();
                                            break;
                                    }
                                }
                                break;
                            }
                        case "8":
                            {
                                CBORObject keyAgreementObj = pair.Value;

                                foreach (CBORObject key in keyAgreementObj.Keys)
                                {
                                    // COSE key labels are integers and are matched by their
                                    // ToString form: 1 key type, 3 algorithm, -1 curve, -2 x
                                    // coordinate, -3 y coordinate.
                                    switch (key.ToString())
                                    {
                                        case "1":
                                            // The integer is cast straight to the enum, so a value
                                            // with no matching member is kept as an unnamed enum
                                            // value.
                                            credentialInfo.keyAgreement.type = (KeyType)pair.Value[key].AsNumber().ToInt32Checked();
                                            break;
                                        case "3":
                                            credentialInfo.keyAgreement.algorithm = (Algorithm)pair.Value[key].AsNumber().ToInt32Checked();
                                            break;
                                        case "-1":
                                            credentialInfo.keyAgreement.curve = (EllipticCurve)pair.Value[key].AsNumber().ToInt32Checked();
                                            break;
                                        case "-2":
                                            credentialInfo.keyAgreement.keyX = pair.Value[key].GetByteString();
                                            break;
                                        case "-3":
                                            credentialInfo.keyAgreement.keyY = pair.Value[key].GetByteString();
                                            break;
                                    }
                                }
                                break;
                            }
                        case "9":
                            // Only the response that carries key 9 changes total. Other responses
                            // leave the caller's value in place.
                            total = pair.Value.AsNumber().ToInt32Checked();
                            break;
                        case "10":
                            credentialInfo.credProtect = pair.Value.AsNumber().ToInt32Checked();
                            break;
                    }
                }

                // The entry is added only after every entry has parsed, so a failed parse leaves
                // the list untouched, although the ref total may already have been set.
                credentialInfoList.Add(credentialInfo);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
