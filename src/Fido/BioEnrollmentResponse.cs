/*
 * Decodes CBOR replies to bio enrollment requests. ParseCborResponse maps the reply's integer keys
 * 1 to 8 onto a BioEnrollment.Response. The public Parse methods then pull out the fields each
 * request expects and return false when any required one is absent. Keys outside 1 to 8 are
 * ignored.
 */
using System.Collections.Generic;
using PeterO.Cbor;

namespace FidoKeyManager.Fido;

public class BioEnrollmentResponse
{
    private static void ParseCborResponse(byte[] data, out BioEnrollment.Response response)
    {
        // Decoding with the canonical options applies their rules to the reply, so a reply that
        // breaks them can throw here rather than return false.
        var map = CBORObject.DecodeFromBytes(data, CBOREncodeOptions.DefaultCtap2Canonical);
        response = new BioEnrollment.Response();

        foreach (var pair in map.Entries)
        {
            // Keys are matched by their string form, so integer key 1 matches "1".
            var key = pair.Key.ToString();
            switch (key)
            {
                case "1":
                    // ToUInt32Checked throws on negative or too-large numbers instead of wrapping.
                    response.modality = pair.Value.AsNumber().ToUInt32Checked();
                    break;
                case "2":
                    response.fingerprintKind = pair.Value.AsNumber().ToUInt32Checked();
                    break;
                case "3":
                    response.maxCaptureSamplesRequiredForEnroll = pair.Value.AsNumber().ToUInt32Checked();
                    break;
                case "4":
                    response.templateId = pair.Value.GetByteString();
                    break;
                case "5":
                    // The number is cast to LastEnrollSampleStatus with no range check, so an
                    // unlisted value passes through as-is.
                    response.lastEnrollSampleStatus = (LastEnrollSampleStatus)pair.Value.AsNumber().ToUInt32Checked();
                    break;
                case "6":
                    response.remainingSamples = pair.Value.AsNumber().ToUInt32Checked();
                    break;
                case "7":
                {
                    // Key 7 is read as an array of maps. Within each map, key 1 gives the template
                    // id and key 2 the friendly name. A map missing either key still adds a
                    // TemplateInfo with that field left at its default.
                    var infos = new List<TemplateInfo>();
                    for (var i = 0; i < pair.Value.Count; i++)
                    {
                        var cborObject = pair.Value[i];
                        var templateInfo = new TemplateInfo();
                        foreach (var entry in cborObject.Entries)
                        {
                            switch (entry.Key.ToString())
                            {
                                case "1":
                                    templateInfo.templateId = entry.Value.GetByteString();
                                    break;
                                case "2":
                                    templateInfo.templateFriendlyName = entry.Value.AsString();
                                    break;
                            }
                        }

                        infos.Add(templateInfo);
                    }

                    response.templateInfos = infos;
                    break;
                }
                case "8":
                    response.maxTemplateFriendlyName = pair.Value.AsNumber().ToUInt32Checked();
                    break;
            }
        }
    }

    public static bool ParseCborGetModality(byte[] data, out uint modality)
    {
        ParseCborResponse(data, out var response);
        if (response.modality.HasValue)
        {
            modality = response.modality.Value;
            return true;
        }

        modality = 0;
        return false;
    }

    public static bool ParseCborGetFingerprintSensorInfo(byte[] data, out FingerprintSensorInfo fingerprintSensorInfo)
    {
        // Counts the three required fields. Returning true needs all three, and the out value may
        // be partly filled even when false is returned.
        var valid = 0;
        fingerprintSensorInfo = new FingerprintSensorInfo();
        ParseCborResponse(data, out var response);

        if (response.fingerprintKind.HasValue)
        {
            fingerprintSensorInfo.fingerprintKind = response.fingerprintKind.Value;
            valid++;
        }

        if (response.maxCaptureSamplesRequiredForEnroll.HasValue)
        {
            fingerprintSensorInfo.maxCaptureSamplesRequiredForEnroll = response.maxCaptureSamplesRequiredForEnroll.Value;
            valid++;
        }

        if (response.maxTemplateFriendlyName.HasValue)
        {
            fingerprintSensorInfo.maxTemplateFriendlyName = response.maxTemplateFriendlyName.Value;
            valid++;
        }

        return valid == 3;
    }

    /// <summary>
    /// Returns a bit mask: 1 for templateId, 2 for lastEnrollSampleStatus, 4 for remainingSamples.
    /// Only fields present in the reply are written into the ref argument, so earlier values
    /// survive.
    /// </summary>
    private static int ParseCborEnrollResponse(byte[] data, ref EnrollResponse enrollResponse)
    {
        var parsed = 0;
        ParseCborResponse(data, out var response);

        if (response.templateId != null)
        {
            enrollResponse.templateId = response.templateId;
            parsed++;
        }

        if (response.lastEnrollSampleStatus != null)
        {
            enrollResponse.lastEnrollSampleStatus = response.lastEnrollSampleStatus.Value;
            parsed += 2;
        }

        if (response.remainingSamples != null)
        {
            enrollResponse.remainingSamples = response.remainingSamples.Value;
            parsed += 4;
        }

        return parsed;
    }

    public static bool ParseCborEnrollBegin(byte[] data, out EnrollResponse enrollResponse)
    {
        enrollResponse = new EnrollResponse();
        // EnrollBegin needs all three fields: 1 + 2 + 4 = 7.
        return ParseCborEnrollResponse(data, ref enrollResponse) == 7;
    }

    public static bool ParseCborEnrollCaptureNextSample(byte[] data, ref EnrollResponse enrollResponse)
    {
        // A capture reply must carry status and remaining samples but no template id: 2 + 4 = 6. A
        // reply that also repeats the template id scores 7 and is rejected. Because the argument
        // is ref, the template id from EnrollBegin is kept.
        return ParseCborEnrollResponse(data, ref enrollResponse) == 6;
    }

    public static bool ParseCborEnumerateEnrollments(byte[] data, List<TemplateInfo> templateInfos)
    {
        ParseCborResponse(data, out var response);

        // The caller's list is replaced only when key 7 is present; otherwise it is left untouched
        // and false is returned.
        if (response.templateInfos != null)
        {
            templateInfos.Clear();
            templateInfos.AddRange(response.templateInfos);
            return true;
        }

        return false;
    }
}
