/*
 * Builds the request bytes for the authenticator credential-management command. Each public Create
 * method fills a CBOR map with integer keys 1 to 4: subcommand, subcommand parameters, PIN/UV
 * protocol and PIN/UV auth parameter. ToPayload then encodes that map canonically behind the
 * command byte. The metadata, Begin and delete requests pass the token and a message to
 * SharedSecret.Authenticate, while the get-next requests carry only the subcommand. Every builder
 * catches any exception and returns an empty array, so a zero-length result is the only failure
 * signal. The three plain classes hold the user, descriptor and key data that the response parser
 * fills in, and CreateDeleteCredential takes the descriptor back as input.
 */
using PeterO.Cbor;
using System;

namespace FidoKeyManager.Fido
{
    public class PublicKeyCredentialUserEntity
    {
        public byte[] id;
        public string name;
        public string icon;
        public string displayName;

        /// <summary>
        /// Starts every field at an empty array or empty string rather than null, so a parsed
        /// credential whose response omits a user field still reads as empty.
        /// </summary>
        public PublicKeyCredentialUserEntity()
        {
            id = Array.Empty<byte>();
            name = string.Empty;
            icon = string.Empty;
            displayName = string.Empty;
        }
    }

    public class PublicKeyCredentialDescriptor
    {
        public byte[] id;
        public string type;
        public PublicKeyCredentialDescriptor()
        {
            // Both id and type are written as the "id" and "type" entries when this descriptor is
            // sent to CreateDeleteCredential, so both must be set before that call.
            id = Array.Empty<byte>();
            type = string.Empty;
        }
    }

    public class CredentialInfo
    {
        public PublicKeyCredentialUserEntity userEntity;
        public PublicKeyCredentialDescriptor publicKeyCredentialDescriptor;
        public KeyAgreement keyAgreement;
        /// <summary>
        /// Stays 0 unless the response carries key 10, so 0 here means no level was reported.
        /// </summary>
        public int credProtect;

        public CredentialInfo()
        {
            userEntity = new PublicKeyCredentialUserEntity();
            publicKeyCredentialDescriptor = new PublicKeyCredentialDescriptor();
            keyAgreement = new KeyAgreement();
            credProtect = 0;
        }
    }

    /// <summary>
    /// https://fidoalliance.org/specs/fido-v2.1-rd-20191217/fido-client-to-authenticator-protocol-v2.1-rd-20191217.html#authenticatorcredentialmanagement
    /// </summary>
    public class CredentialManagementCommand
    {       

        /// <summary>
        /// Each value is sent both as the integer under map key 1 and as the first byte of the
        /// message passed to Authenticate.
        /// </summary>
        public enum SubCommand
        {
            GET_CREDS_META_DATA = 0x01,
            ENUMERATE_RPS_BEGIN = 0x02,
            ENUMERATE_RPS_GET_NEXT_RP = 0x03,
            ENUMERATE_CREDENTIALS_BEGIN = 0x04,
            ENUMERATE_CREDENTIALS_GET_NEXT_CREDENTIAL = 0x05,
            DELETE_CREDENTIAL = 0x06,
            UPDATE_USER_INFORMATION = 0x07
        }

        public static byte[] CreateGetCredsMetadata(byte[] pinUvAuthToken, SharedSecret sharedSecret, PinProtocol pinProtocol)
        {
            try
            {
                CBORObject map = CBORObject.NewMap();

                // With no subcommand parameters, the authenticated message is just the one
                // subcommand byte, 0x01.
                byte[] data = new byte[] { (byte)SubCommand.GET_CREDS_META_DATA };
                byte[] pinUvAuthParam = sharedSecret.Authenticate(pinUvAuthToken, data);

                InsertSubCommand(map, SubCommand.GET_CREDS_META_DATA);
                InsertPinUvAuthProtocol(map, pinProtocol);
                InsertPinUvAuthParam(map, pinUvAuthParam);

                return ToPayload(map);
            }
            catch (Exception)
            {
                // Any exception, including one thrown by Authenticate, ends here, and the caller
                // sees a zero-length array instead of a payload.
                return Array.Empty<byte>();
            }
        }

        public static byte[] CreateEnumerateRpsBegin(byte[] pinUvAuthToken, SharedSecret sharedSecret, PinProtocol pinProtocol)
        {
            try
            {
                CBORObject map = CBORObject.NewMap();
                // The message is again only the subcommand byte, here 0x02, because this request
                // has no parameter map.
                byte[] data = new byte[] { (byte)SubCommand.ENUMERATE_RPS_BEGIN };
                byte[] pinUvAuthParam = sharedSecret.Authenticate(pinUvAuthToken, data);

                InsertSubCommand(map, SubCommand.ENUMERATE_RPS_BEGIN);
                InsertPinUvAuthProtocol(map, pinProtocol);
                InsertPinUvAuthParam(map, pinUvAuthParam);

                return ToPayload(map);
            }
            catch (Exception)
            {
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Carries no token or auth parameter, so the request is only the map {1: 3} behind the
        /// command byte.
        /// </summary>
        public static byte[] CreateEnumerateRpsGetNextRp()
        {
            try
            {
                CBORObject map = CBORObject.NewMap();

                InsertSubCommand(map, SubCommand.ENUMERATE_RPS_GET_NEXT_RP);

                return ToPayload(map);
            }
            catch (Exception)
            {
                return Array.Empty<byte>();
            }
        }

        public static byte[] CreateEnumerateCredentialsBegin(byte[] pinUvAuthToken, SharedSecret sharedSecret, byte[] rpIdHash, PinProtocol pinProtocol)
        {
            try
            {
                CBORObject map = CBORObject.NewMap();
                CBORObject paramMap = CBORObject.NewMap();

                // Key 1 of the parameter map holds the RP ID hash exactly as given, and its length
                // is not checked here.
                paramMap.Add(CBORObject.FromObject(1), rpIdHash);
                // The same paramMap object is authenticated here and then inserted under key 2
                // below, so the parameter bytes the authenticator receives match the ones that
                // were authenticated.
                byte[] pinUvAuthParam = GetPinUvAuthParam(pinUvAuthToken, sharedSecret, SubCommand.ENUMERATE_CREDENTIALS_BEGIN, paramMap);

                InsertSubCommand(map, SubCommand.ENUMERATE_CREDENTIALS_BEGIN);
                InsertSubCommandParams(map, paramMap);
                InsertPinUvAuthProtocol(map, pinProtocol);
                InsertPinUvAuthParam(map, pinUvAuthParam);

                return ToPayload(map);
            }
            catch (Exception)
            {
                return Array.Empty<byte>();
            }
            
        }

        /// <summary>
        /// Like the RP get-next request, this is only the map {1: 5} with no authentication.
        /// </summary>
        public static byte[] CreateEnumerateCredentialsGetNextCredential()
        {
            try
            {
                CBORObject map = CBORObject.NewMap();

                InsertSubCommand(map, SubCommand.ENUMERATE_CREDENTIALS_GET_NEXT_CREDENTIAL);

                return ToPayload(map);
            }
            catch (Exception)
            {
                return Array.Empty<byte>();
            }
        }

        public static byte[] CreateDeleteCredential(byte[] pinUvAuthToken, SharedSecret sharedSecret, PublicKeyCredentialDescriptor publicKeyCredentialDescriptor, PinProtocol pinProtocol)
        {
            try
            {
                CBORObject map = CBORObject.NewMap();
                CBORObject paramMap = CBORObject.NewMap();
                CBORObject descriptorObj = CBORObject.NewMap();

                // The descriptor is a text-keyed map, unlike the integer-keyed outer and parameter
                // maps.
                descriptorObj.Add("id", CBORObject.FromObject(publicKeyCredentialDescriptor.id));
                descriptorObj.Add("type", CBORObject.FromObject(publicKeyCredentialDescriptor.type));

                // Key 2 of the parameter map holds the descriptor, so the authenticated message is
                // 0x06 followed by the canonical encoding of {2: {"id": ..., "type": ...}}.
                paramMap.Add(CBORObject.FromObject(2), descriptorObj);
                byte[] pinUvAuthParam = GetPinUvAuthParam(pinUvAuthToken, sharedSecret, SubCommand.DELETE_CREDENTIAL, paramMap);

                InsertSubCommand(map, SubCommand.DELETE_CREDENTIAL);
                InsertSubCommandParams(map, paramMap);
                InsertPinUvAuthProtocol(map, pinProtocol);
                InsertPinUvAuthParam(map, pinUvAuthParam);

                return ToPayload(map);
            }
            catch (Exception)
            {
                return Array.Empty<byte>();
            }
        }

        private static byte[] ToPayload(CBORObject map)
        {
            // Canonical CTAP2 encoding sorts the map keys, so the order in which the builders
            // insert keys does not change the bytes.
            byte[] cbor = map.EncodeToBytes(CBOREncodeOptions.DefaultCtap2Canonical);
            // Example: a 6-byte CBOR map becomes a 7-byte payload with the command byte at index 0
            // and the map at indexes 1 to 6.
            byte[] payload = new byte[1 + cbor.Length];
            payload[0] = Ctap2.AUTH_CREDENTIAL_MANAGEMENT;
            Array.Copy(cbor, 0, payload, 1, cbor.Length);
            return payload;
        }

        private static byte[] GetPinUvAuthParam(byte[] pinUvAuthToken, SharedSecret sharedSecret, SubCommand subCommand, CBORObject paramMap)
        {
            // Encoding with the same canonical options as ToPayload keeps these bytes identical to
            // the parameter bytes inside the final payload.
            byte[] cbor = paramMap.EncodeToBytes(CBOREncodeOptions.DefaultCtap2Canonical);
            byte[] message = new byte[1 + cbor.Length];
            // Example: for ENUMERATE_CREDENTIALS_BEGIN the message is 0x04 followed by the encoded
            // {1: rpIdHash}.
            message[0] = (byte)subCommand;
            Array.Copy(cbor, 0, message, 1, cbor.Length);
            return sharedSecret.Authenticate(pinUvAuthToken, message);
        }

        private static void InsertSubCommand(CBORObject map, SubCommand subCmd)
        {
            // The subcommand is stored as a plain integer rather than as the enum object.
            map.Add(CBORObject.FromObject(1), (int)subCmd);
        }

        private static void InsertSubCommandParams(CBORObject map, CBORObject paramMap)
        {
            map.Add(CBORObject.FromObject(2), paramMap);
        }

        private static void InsertPinUvAuthProtocol(CBORObject map, PinProtocol pinProtocol)
        {
            map.Add(CBORObject.FromObject(3), CBORObject.FromObject(pinProtocol));
        }

        private static void InsertPinUvAuthParam(CBORObject map, byte[] pinUvAuthParam)
        {
            // Key 4 holds whatever Authenticate returned, stored as a CBOR byte string.
            map.Add(CBORObject.FromObject(4), CBORObject.FromObject(pinUvAuthParam));
        }
    }
}
