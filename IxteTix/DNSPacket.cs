/*
 * Parses a DNS query held in a byte buffer and builds an answer packet for it. The constructor
 * copies the request and runs Parse, which walks the question name from offset 12, follows
 * compression pointers, and records the dotted name and the offset just past the name.
 * BuildResponse then writes response flags and an answer count into the stored request. It copies
 * the header and question up to that offset plus four bytes, and appends one A-type answer record
 * carrying the given address.
 */
using System;
using System.Text;
using System.Net;


namespace IxteTix
{
    public class DNSPacket
    {
        private byte[] theRequest = null;
        private byte[] theResponse = null;
        /// <summary>
        /// Offset just past the question name, or just past the first compression pointer if one
        /// was followed; BuildResponse adds 4 for QTYPE and QCLASS to reach the end of the
        /// question.
        /// </summary>
        private int resourcePointer = 0;
        private string requestInfo = "";
        /// <summary>
        /// Exactly length bytes of packet are copied, so length must not exceed packet.Length; the
        /// header getters below assume at least 12 bytes.
        /// </summary>
        public DNSPacket(byte[] packet, int length)
        {
            theRequest = new byte[length];
            Array.Copy(packet, theRequest, length);
            Parse();
        }
        public int GetResourcePointer()
        {
            return resourcePointer;
        }
        public string GetRequestInfo()
        {
            return requestInfo;
        }
        public ushort GetIdentification()
        {
            // Header fields are read big-endian, so bytes 0x12,0x34 give 0x1234.
            return (ushort)((theRequest[0] << 8) + theRequest[1]);
        }
        public ushort GetFlags()
        {
            return (ushort)((theRequest[2] << 8) + theRequest[3]);
        }
        public void SetFlags(ushort flags)
        {
            byte high = (byte)(flags >> 8);
            // Subtracting high<<8 leaves the low byte: 0x8400 gives high 0x84 and low 0x00.
            byte low = (byte)(flags - (high << 8));
            theRequest[2] = high;
            theRequest[3] = low;
        }
        public ushort GetQuestions()
        {
            return (ushort)((theRequest[4] << 8) + theRequest[5]);
        }
        public ushort GetAnswers()
        {
            return (ushort)((theRequest[6] << 8) + theRequest[7]);
        }
        public void SetAnswers(ushort numAnswers)
        {
            byte high = (byte)(numAnswers >> 8);
            byte low = (byte)(numAnswers - (high << 8));
            theRequest[6] = high;
            theRequest[7] = low;
        }
        public ushort GetAuthority()
        {
            return (ushort)((theRequest[8] << 8) + theRequest[9]);
        }
        public ushort GetAdditional()
        {
            return (ushort)((theRequest[10] << 8) + theRequest[11]);
        }
        private void Parse()
        {
            byte[] nameBytes = new byte[1024];
            int nameSize = nameBytes.Length;
            int pos = 12;
            int length;
            int nameBytesLength = 0;
            int jump = 0;
            int jumps = 0;
            length = pos < theRequest.Length ? theRequest[pos++] : 0;
            while (length != 0)
            {
                // A length with both top bits clear is a plain label; any other value is treated
                // as a pointer whose target is its low six bits times 256 plus the next byte.
                if ((length & 0xc0) == 0)
                {
                    if (nameBytesLength > 0 && nameBytesLength < nameSize)
                        nameBytes[nameBytesLength++] = (byte)'.';
                    while (length-- > 0 && nameBytesLength < nameSize && pos < theRequest.Length)
                    {
                        nameBytes[nameBytesLength++] = theRequest[pos++];
                    }
                }
                else
                {
                    // The jump count is capped at the packet length so a chain of pointers cannot
                    // loop forever.
                    if (pos >= theRequest.Length || ++jumps > theRequest.Length)
                        break;
                    // Only the first pointer sets jump, to the byte after its two-byte pointer,
                    // because the question continues there in the packet; later pointers only lead
                    // to name bytes elsewhere.
                    if (jump == 0)
                        jump = pos + 1;
                    pos = theRequest[pos] + (length & 0x3f) * 256;
                    if (pos >= theRequest.Length)
                        break;
                }

                if (pos >= theRequest.Length)
                    break;
                length = theRequest[pos++];
            }
            if (nameBytesLength >= nameSize)
                nameBytes[nameSize - 1] = 0;
            else
                nameBytes[nameBytesLength] = 0;
            if (jump > 0)
                resourcePointer = jump;
            else
                resourcePointer = pos;
            // Only the collected bytes are decoded, so the terminating zero is not part of the
            // string.
            requestInfo = Encoding.ASCII.GetString(nameBytes, 0, nameBytesLength);
        }

        // Build the response packet to be sent back to the requester
        public byte[] BuildResponse(string ip)
        {
            byte[] ip_address = IPAddress.Parse(ip).GetAddressBytes();


            // Answer layout: 2-byte name, TYPE, CLASS, 4-byte TTL, RDLENGTH, then the address
            // bytes.
            this.theResponse = new byte[12 + ip_address.Length];
            // 0xC00C is a DNS compression pointer to offset 12, where the question name starts, so
            // the answer reuses that name.
            this.theResponse[0] = 192;
            this.theResponse[1] = 12;
            // Thise is called "QTYPE"
            this.theResponse[2] = 0;
            this.theResponse[3] = 1;

            // This is called "QCLASS"
            this.theResponse[4] = 0;
            this.theResponse[5] = 1;

            // "A 32 bit wide TIME-TO-LIVE field"
            this.theResponse[6] = 0;
            this.theResponse[7] = 1;
            // TTL bytes 00 01 51 80 make 0x15180, that is 86400 seconds.
            this.theResponse[8] = 0x51;
            this.theResponse[9] = 0x80;

            //RDLENGTH describes the length of the RDATA field.  It is a 16 bit 
            //wide value.
            this.theResponse[10] = 0;
            this.theResponse[11] = 4;
            int i;
            for (i = 0; i < 4; i++)
            {
                this.theResponse[12 + i] = ip_address[i];
            }

            // Set the flags
            ushort flag = GetFlags();
            // 0x8000 marks a response and 0x0400 an authoritative answer; OR keeps the query's
            // other flag bits.
            flag |= 0x8400; //Indicates this answer is from Server
            // Flags and the answer count are written into theRequest before it is copied below, so
            // the copy carries them.
            SetFlags(flag);

            // One answer is needed
            SetAnswers(1);

            // The answer follows the question (name, QTYPE, QCLASS), so the header and question are
            // echoed back; the request's authority and additional records are left out.
            byte[] combinedPacket = new byte[this.resourcePointer + 4 + this.theResponse.Length];

            // Copy the original header and question to the new packet, with no authority or additional records
            Array.Copy(this.theRequest, combinedPacket, this.resourcePointer + 4);
            // Bytes 8 to 11 hold the authority and additional counts; they are zeroed only in the
            // copy.
            combinedPacket[8] = combinedPacket[9] = combinedPacket[10] = combinedPacket[11] = 0;

            //Append the response data to the question
            this.theResponse.CopyTo(combinedPacket, this.resourcePointer + 4);

            return combinedPacket;
        }
    }
}
