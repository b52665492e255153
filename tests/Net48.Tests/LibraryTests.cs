/*
 * Exercises two library types without a running server. A filled action state is serialized,
 * deserialized and compared field by field, and the private type binder is reached by reflection
 * to check which type names it resolves. The license-hub wrapper is a process-wide singleton, so
 * the logger set in its test stays on that shared instance afterwards.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using Autodesk.Connectivity.CloudLicenseManagerHubWrapper;
using Xunit;

namespace Net48.Tests
{
    public class DotnetActionStateTests
    {
        [Fact]
        public void State_with_params_round_trips_through_base64()
        {
            DotnetActionState state = new DotnetActionState();
            state.ActionId = "Register";
            state.Assembly = "/opt/app/Server.dll";
            state.Description = "Registers the server";
            state.Cost = 40;
            // Two empty params let the count check tell a kept list from a dropped or collapsed
            // one.
            state.Params.Add(new DotnetActionParam());
            state.Params.Add(new DotnetActionParam());

            DotnetActionState back = DotnetActionState.DeserializeState(DotnetActionState.SerializeState(state));

            // The literal 40 boxes as int, so this passes only if Cost boxes to an equal int.
            Assert.Equal(new object[] { "Register", "/opt/app/Server.dll", "Registers the server", 40 },
                new object[] { back.ActionId, back.Assembly, back.Description, back.Cost });
            Assert.Equal(2, back.Params.Count);
            Assert.All(back.Params.ToArray(), p => Assert.IsType<DotnetActionParam>(p));
        }

        [Fact]
        public void Binder_maps_only_the_two_state_types()
        {
            // ActionBinder is non-public, and passing true to CreateInstance also allows a
            // non-public constructor.
            SerializationBinder binder = (SerializationBinder)Activator.CreateInstance(
                typeof(DotnetActionState).GetNestedType("ActionBinder", BindingFlags.NonPublic), true);

            Assert.Equal(typeof(DotnetActionState), binder.BindToType("attributes", "DotnetActionState"));
            Assert.Equal(typeof(DotnetActionParam), binder.BindToType("attributes", "DotnetActionParam"));
            // The assembly name is the same in all three calls, so only the type name decides; any
            // other type must bind to null.
            Assert.Null(binder.BindToType("attributes", "System.IO.FileInfo"));
        }
    }

    public class ClmHubWrapperTests
    {
        class CustomLogger : ILicenseLogger
        {
            /// <summary>
            /// Returning true sets it apart from the default logger, which reports false.
            /// </summary>
            public bool IsLogging() { return true; }
        }

        [Fact]
        public void One_instance_with_a_default_logger_that_a_set_logger_replaces()
        {
            ClmHubWrapper wrapper = ClmHubWrapper.GetInstance();
            MethodInfo getLogger = typeof(ClmHubWrapper).GetMethod("GetLogger", BindingFlags.NonPublic | BindingFlags.Instance);

            Assert.Same(wrapper, ClmHubWrapper.GetInstance());
            ILicenseLogger standard = (ILicenseLogger)getLogger.Invoke(wrapper, null);
            // This expects the default logger, so it holds only while no earlier call on the
            // singleton has set one.
            Assert.IsType<ClmHubLogger>(standard);
            Assert.False(standard.IsLogging());

            CustomLogger own = new CustomLogger();
            wrapper.SetLogger(own);
            // Null after a real logger must leave the custom one in place rather than restore the
            // default.
            wrapper.SetLogger(null);
            Assert.Same(own, getLogger.Invoke(wrapper, null));
        }
    }
}
