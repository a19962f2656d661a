using System;
using pvector_csharp;
using WCFBidirectionalConnection.Interfaces.Datastructures;

namespace PVectorExample
{
    /// <summary>
    /// Builds a PVector from key=value arguments, nests it in a message and sends that through the
    /// byte format in which a SendMessageData payload travels.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Takes arguments such as x=3 y=4 and prints what was sent and what arrived.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: dotnet run --project examples/PVectorExample -- x=3 y=4");
                return 1;
            }

            PVector point = PVectorUtils.CreatePVectorOfDoublesFromString(string.Join(" ", args));
            PVector message = new PVector();
            message.SetString("command", "point");
            message["point"] = point;

            byte[] payload = message.SerializeToByteArray();
            PVector received = PVector.CreateFromByteArray(payload);

            Console.WriteLine("sent:     " + message);
            Console.WriteLine("received: " + received + "(" + payload.Length + " bytes)");
            Console.WriteLine("equal by values: " + received.IsEqualByValues(message));

            PVector p = received["point"];
            DoubleXY xy = new DoubleXY(p.HasDouble("x") ? p.GetDouble("x") : 0, p.HasDouble("y") ? p.GetDouble("y") : 0);
            Console.WriteLine("DoubleXY: " + xy.ToString("0.###") + ", length " + xy.Length());
            return 0;
        }
    }
}
