// Stand-in for the SMBus controller reached through a host interface: the SMBus blocks of that interface's side
// of the platform description (see PlatformHostInterface). A block read answers status 0, the count, then the block.
using System;
using Intel.GALDETRO.Services.HostInterface;

namespace Intel.GALDETRO.Services.Smbus
{
    /// <summary>
    /// The SMBus of one side of the platform description
    /// </summary>
    public class PlatformSmbus : ISmbusInterface
    {
        private PlatformHostInterface platform;

        /// <summary>
        /// The SMBus of the host interface's side
        /// </summary>
        public PlatformSmbus(IHostInterface hif)
        {
            platform = (PlatformHostInterface)hif;
        }

        /// <inheritdoc/>
        public byte[] BlockRead(byte address, byte command)
        {
            byte[] block = GetBlock(address, command);
            byte[] answer = new byte[block.Length + 2];
            answer[1] = (byte)block.Length;
            block.CopyTo(answer, 2);
            return answer;
        }

        /// <inheritdoc/>
        public void BlockWrite(byte address, byte command, byte[] data)
        {
            GetBlock(address, command);
            platform.SmbusBlocks[address << 8 | command] = (byte[])data.Clone();
        }

        private byte[] GetBlock(byte address, byte command)
        {
            byte[] block;
            if (!platform.SmbusBlocks.TryGetValue(address << 8 | command, out block))
            {
                throw new Exception(string.Format("No SMBus device answers at address {0:X2}, command {1:X2}", address, command));
            }
            return block;
        }
    }
}
