/*
 * Simulates one Modbus unit (ID 1) in memory, with an 18 ms delay per request. Holding registers
 * start at address mod 500 and input registers at 200 plus address mod 50. Coils start off, and
 * discrete inputs read on at even addresses. Reads return a framed reply; writes change the arrays
 * and echo the request's first six bytes.
 */
using System.Linq;

namespace Modbus.Core;

public sealed class DemoWire : IWire
{
    private readonly ushort[] holding = Enumerable.Range(0, 65536).Select(i => (ushort)(i % 500)).ToArray();
    private readonly ushort[] input = Enumerable.Range(0, 65536).Select(i => (ushort)(200 + i % 50)).ToArray();
    private readonly bool[] coils = new bool[65536];

    public byte[] Exchange(byte[] request, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        Thread.Sleep(18);
        // Bytes 4 and 5 are big-endian; for functions 5 and 6 they carry the written value, not a
        // count. Any other unit ID throws TimeoutException, as a silent device would.
        int unit=request[0],fc=request[1],addr=request[2]<<8|request[3],count=request[4]<<8|request[5];if(unit!=1)throw new TimeoutException("Demo unit ID is 1.");Protocol.Validate(request,(byte)unit,(byte)fc);
        // Bits pack eight per byte and registers take two bytes each, so reading 10 coils gives n
        // = 2 and reading 10 registers gives n = 20.
        if(fc<=4){int n=fc<=2?(count+7)/8:count*2;var r=new byte[3+n];r[0]=(byte)unit;r[1]=(byte)fc;r[2]=(byte)n;
            for(int i=0;i<count;i++)
                if(fc<=2){if((fc==1?coils[addr+i]:(addr+i)%2==0))r[3+i/8]|=(byte)(1<<i%8);}
                else{ushort value=(fc==3?holding:input)[addr+i];r[3+i*2]=(byte)(value>>8);r[4+i*2]=(byte)value;}
            return Protocol.Frame(r);
        }
        // A single coil turns on only for 0xFF00. Data for multiple writes starts at byte 7, after
        // the byte-count field.
        if(fc==5)coils[addr]=count==0xff00;if(fc==6)holding[addr]=(ushort)count;if(fc is 15 or 16)for(int i=0;i<count;i++)if(fc==15)coils[addr+i]=(request[7+i/8]&(1<<i%8))!=0;else holding[addr+i]=(ushort)(request[7+i*2]<<8|request[8+i*2]);
        return Protocol.Frame(request.Take(6).ToArray());
    }
    public void Dispose() { }
}
