// Stand-in for the SolarWinds.Net.SNMP v3 client library (not available here): the user-based
// security model of an SNMPv3 session (RFC 3414 with HMAC-MD5-96/HMAC-SHA-96 and CBC-DES, RFC 3826 AES-128
// in CFB mode, and AES-192/256 with the key extension of draft-blumenthal-aes-usm-04 that Net-SNMP uses),
// written from the RFCs.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SnmpWire;

namespace SolarWinds.Net.SNMP
{
    /// <summary>
    /// One SNMPv3 message as received: its header, the agent's engine values and the PDU.
    /// </summary>
    internal class UsmMessage
    {
        public int MessageId;
        public byte[] EngineId;
        public int Boots;
        public int Time;
        public WirePdu Pdu;
    }

    /// <summary>
    /// What a session learnt of one agent (engine ID, boots, time) and the user's keys localised to it.
    /// </summary>
    internal class UsmSession
    {
        private const byte FLAG_AUTH = 1, FLAG_PRIV = 2, FLAG_REPORTABLE = 4;
        private const int SECURITY_MODEL_USM = 3, MAX_MESSAGE_SIZE = 65507;

        private static int s_messageId = new Random().Next(1, int.MaxValue / 2);
        private long m_salt = new Random().Next();
        private string m_keysFor;
        private SNMPAuth m_auth;
        private SNMPPriv m_priv;
        private byte[] m_authKey;
        private byte[] m_privKey;

        public UsmSession(IPEndPoint target)
        {
            Target = target;
            EngineId = new byte[0];
        }

        public IPEndPoint Target { get; private set; }
        public byte[] EngineId { get; private set; }
        public int Boots { get; private set; }
        private int Time { get; set; }
        private DateTime TimeAt { get; set; }

        public static int NextMessageId()
        {
            return Interlocked.Increment(ref s_messageId);
        }

        public void Learn(UsmMessage message)
        {
            EngineId = message.EngineId;
            Boots = message.Boots;
            Time = message.Time;
            TimeAt = DateTime.UtcNow;
        }

        public override string ToString()
        {
            return string.Format("engine {0} boots {1}", BitConverter.ToString(EngineId).Replace("-", ""), Boots);
        }

        /// <summary>
        /// Localises the user's passwords to the agent's engine (RFC 3414 A.2), once per engine and passwords.
        /// </summary>
        public void Localise(SNMPSessionHandle handle)
        {
            string keysFor = string.Join("\n", BitConverter.ToString(EngineId), handle.SecurityFlag.ToString(), handle.AuthType.ToString(),
                handle.AuthPassword, handle.PrivacyType.ToString(), handle.EncryptionPassword);
            if (keysFor == m_keysFor)
                return;
            m_authKey = m_privKey = null;
            m_auth = handle.AuthType;
            m_priv = handle.PrivacyType;
            if (handle.SecurityFlag != SNMPv3SecurityOption.NoAuthNoPriv)
            {
                if (m_auth == SNMPAuth.None)
                    throw new ArgumentException("An authenticated security level needs MD5 or SHA1 authentication");
                m_authKey = LocalisedKey(handle.AuthPassword);
            }
            if (handle.SecurityFlag == SNMPv3SecurityOption.AuthPriv)
            {
                if (m_priv == SNMPPriv.None)
                    throw new ArgumentException("The authPriv security level needs DES or AES privacy");
                m_privKey = LocalisedKey(handle.EncryptionPassword);
                int needed = m_priv == SNMPPriv.AES192 ? 24 : m_priv == SNMPPriv.AES256 ? 32 : 16;
                using (HashAlgorithm hash = NewHash())
                {
                    while (m_privKey.Length < needed)
                        m_privKey = Concat(m_privKey, hash.ComputeHash(m_privKey));
                }
                Array.Resize(ref m_privKey, needed);
            }
            m_keysFor = keysFor;
        }

        /// <summary>
        /// The whole message for the PDU, encrypted and authenticated as the flags say.
        /// </summary>
        public byte[] Encode(int messageId, SNMPSessionHandle handle, bool discovery, WirePdu pdu)
        {
            bool auth = !discovery && handle.SecurityFlag != SNMPv3SecurityOption.NoAuthNoPriv;
            bool priv = !discovery && handle.SecurityFlag == SNMPv3SecurityOption.AuthPriv;
            int boots = discovery ? 0 : Boots;
            int time = discovery ? 0 : Time + (int)(DateTime.UtcNow - TimeAt).TotalSeconds;
            string user = discovery ? string.Empty : handle.Username ?? string.Empty;
            string context = handle.ContextName ?? string.Empty;

            byte[] data = Ber.Sequence(Ber.SEQUENCE, Ber.Octets(EngineId), Ber.Octets(Encoding.UTF8.GetBytes(context)), pdu.Encode());
            byte[] privParams = new byte[0];
            if (priv)
                data = Ber.Octets(Encrypt(data, boots, time, out privParams));
            byte[] security = Ber.Sequence(Ber.SEQUENCE, Ber.Octets(EngineId), Ber.Integer(boots), Ber.Integer(time),
                Ber.Octets(Encoding.UTF8.GetBytes(user)), Ber.Octets(new byte[auth ? 12 : 0]), Ber.Octets(privParams));
            byte flags = (byte)((auth ? FLAG_AUTH : 0) | (priv ? FLAG_PRIV : 0) | FLAG_REPORTABLE);
            byte[] message = Ber.Sequence(Ber.SEQUENCE, Ber.Integer(3),
                Ber.Sequence(Ber.SEQUENCE, Ber.Integer(messageId), Ber.Integer(MAX_MESSAGE_SIZE), Ber.Octets(new[] { flags }), Ber.Integer(SECURITY_MODEL_USM)),
                Ber.Octets(security), data);
            if (auth)
            {
                BerNode digest = SecurityParameters(message)[4];
                Buffer.BlockCopy(Digest(message), 0, message, digest.Start, 12);
            }
            return message;
        }

        public static int MessageId(byte[] message)
        {
            List<BerNode> parts = Ber.Children(message, Ber.Read(message));
            if (Ber.ToLong(Ber.Content(message, parts[0])) != 3)
                return 0;
            return (int)Ber.ToLong(Ber.Content(message, Ber.Children(message, parts[1])[0]));
        }

        /// <summary>
        /// Checks the digest and decrypts an answer; null with the reason when it fails.
        /// </summary>
        public UsmMessage Decode(byte[] message, out string error)
        {
            error = null;
            List<BerNode> parts = Ber.Children(message, Ber.Read(message));
            List<BerNode> header = Ber.Children(message, parts[1]);
            byte flags = Ber.Content(message, header[2])[0];
            List<BerNode> security = SecurityParameters(message);
            UsmMessage answer = new UsmMessage
            {
                MessageId = (int)Ber.ToLong(Ber.Content(message, header[0])),
                EngineId = Ber.Content(message, security[0]),
                Boots = (int)Ber.ToLong(Ber.Content(message, security[1])),
                Time = (int)Ber.ToLong(Ber.Content(message, security[2]))
            };
            byte[] data = message;
            BerNode scoped = parts[3];
            if ((flags & FLAG_AUTH) != 0)
            {
                BerNode digest = security[4];
                byte[] copy = (byte[])message.Clone();
                Array.Clear(copy, digest.Start, digest.Length);
                if (m_authKey == null || digest.Length != 12 || !Equal(Digest(copy), Ber.Content(message, digest)))
                {
                    error = "The answer failed authentication";
                    return null;
                }
            }
            if ((flags & FLAG_PRIV) != 0)
            {
                byte[] cipher = Ber.Content(message, parts[3]);
                data = m_privKey == null ? null : Decrypt(cipher, answer.Boots, answer.Time, Ber.Content(message, security[5]));
                if (data == null)
                {
                    error = "The answer could not be decrypted";
                    return null;
                }
                scoped = Ber.Read(data);
            }
            answer.Pdu = WirePdu.Decode(data, Ber.Children(data, scoped)[2]);
            return answer;
        }

        private static List<BerNode> SecurityParameters(byte[] message)
        {
            List<BerNode> parts = Ber.Children(message, Ber.Read(message));
            int pos = parts[2].Start;
            return Ber.Children(message, Ber.Read(message, ref pos));
        }

        private HashAlgorithm NewHash()
        {
            return m_auth == SNMPAuth.SHA1 ? (HashAlgorithm)SHA1.Create() : MD5.Create();
        }

        private byte[] LocalisedKey(string password)
        {
            byte[] secret = Encoding.UTF8.GetBytes(password ?? string.Empty);
            if (secret.Length == 0)
                throw new ArgumentException("An SNMPv3 password must not be empty");
            byte[] stretched = new byte[1048576];
            for (int i = 0; i < stretched.Length; i++)
                stretched[i] = secret[i % secret.Length];
            using (HashAlgorithm hash = NewHash())
            {
                byte[] key = hash.ComputeHash(stretched);
                return hash.ComputeHash(Concat(key, EngineId, key));
            }
        }

        private byte[] Digest(byte[] message)
        {
            using (HMAC hmac = m_auth == SNMPAuth.SHA1 ? (HMAC)new HMACSHA1(m_authKey) : new HMACMD5(m_authKey))
            {
                byte[] digest = hmac.ComputeHash(message);
                Array.Resize(ref digest, 12);
                return digest;
            }
        }

        private byte[] Encrypt(byte[] plain, int boots, int time, out byte[] privParams)
        {
            long salt = Interlocked.Increment(ref m_salt);
            if (m_priv == SNMPPriv.DES)
            {
                privParams = Concat(BigEndian(boots), BigEndian((int)salt));
                byte[] padded = new byte[(plain.Length + 7) / 8 * 8];
                Buffer.BlockCopy(plain, 0, padded, 0, plain.Length);
                using (ICryptoTransform des = NewDes(privParams).CreateEncryptor())
                    return des.TransformFinalBlock(padded, 0, padded.Length);
            }
            privParams = Concat(BigEndian((int)(salt >> 32)), BigEndian((int)salt));
            return AesCfb(Concat(BigEndian(boots), BigEndian(time), privParams), plain, true);
        }

        private byte[] Decrypt(byte[] cipher, int boots, int time, byte[] privParams)
        {
            if (privParams.Length != 8)
                return null;
            if (m_priv == SNMPPriv.DES)
            {
                if (cipher.Length % 8 != 0)
                    return null;
                using (ICryptoTransform des = NewDes(privParams).CreateDecryptor())
                    return des.TransformFinalBlock(cipher, 0, cipher.Length);
            }
            return AesCfb(Concat(BigEndian(boots), BigEndian(time), privParams), cipher, false);
        }

        /// <summary>CBC-DES: the key is the first 8 octets of the privacy key, the IV its last 8 XOR the salt.</summary>
        private DES NewDes(byte[] salt)
        {
            DES des = DES.Create();
            des.Mode = CipherMode.CBC;
            des.Padding = PaddingMode.None;
            des.Key = Slice(m_privKey, 0, 8);
            byte[] iv = Slice(m_privKey, 8, 8);
            for (int i = 0; i < 8; i++)
                iv[i] ^= salt[i];
            des.IV = iv;
            return des;
        }

        /// <summary>AES in 128-bit CFB mode, built on the block cipher (any length, no padding).</summary>
        private byte[] AesCfb(byte[] iv, byte[] input, bool encrypt)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.Key = m_privKey;
                using (ICryptoTransform block = aes.CreateEncryptor())
                {
                    byte[] output = new byte[input.Length];
                    byte[] register = (byte[])iv.Clone();
                    byte[] stream = new byte[16];
                    for (int pos = 0; pos < input.Length; pos += 16)
                    {
                        block.TransformBlock(register, 0, 16, stream, 0);
                        int count = Math.Min(16, input.Length - pos);
                        for (int i = 0; i < count; i++)
                            output[pos + i] = (byte)(input[pos + i] ^ stream[i]);
                        if (count == 16)
                            Buffer.BlockCopy(encrypt ? output : input, pos, register, 0, 16);
                    }
                    return output;
                }
            }
        }

        private static byte[] BigEndian(int value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private static byte[] Slice(byte[] data, int start, int count)
        {
            byte[] part = new byte[count];
            Buffer.BlockCopy(data, start, part, 0, count);
            return part;
        }

        private static byte[] Concat(params byte[][] parts)
        {
            List<byte> all = new List<byte>();
            foreach (byte[] part in parts)
                all.AddRange(part);
            return all.ToArray();
        }

        private static bool Equal(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++)
                diff |= a[i] ^ b[i];
            return diff == 0;
        }
    }
}
