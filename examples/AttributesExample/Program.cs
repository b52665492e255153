/*
 * Round-trips a DotnetActionState through SerializeState, which yields a base64 string, and
 * DeserializeState, then prints the fields that come back.
 */
using System;

namespace AttributesExample
{
    class Program
    {
        static void Main()
        {
            DotnetActionState state = new DotnetActionState();
            state.ActionId = "RegisterServer";
            state.Assembly = "/opt/app/Server.dll";
            state.Description = "Registers the server";
            state.Cost = 40;
            state.Params.Add(new DotnetActionParam());
            state.Params.Add(new DotnetActionParam());

            string data = DotnetActionState.SerializeState(state);
            Console.WriteLine("Serialized: {0} base64 characters", data.Length);

            DotnetActionState back = DotnetActionState.DeserializeState(data);
            Console.WriteLine("Read back: {0}, {1}, {2}, cost {3}, {4} params of type {5}",
                back.ActionId, back.Assembly, back.Description, back.Cost, back.Params.Count, back.Params[0].GetType().Name);
            // Only the scalar fields and the parameter count are compared; the parameters
            // themselves are checked only through the type name printed above.
            bool equal = back.ActionId == state.ActionId && back.Assembly == state.Assembly
                && back.Description == state.Description && back.Cost == state.Cost && back.Params.Count == state.Params.Count;
            Console.WriteLine("Equal: {0}", equal);
        }
    }
}
