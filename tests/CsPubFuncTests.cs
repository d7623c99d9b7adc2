/*
 * Tests CsPubFunc's static helpers: mapping remaining days to a reminder slot, per-slot skip flags
 * kept as values under an HKCU registry key, and reading a debug day count from the registry. Each
 * registry test works in its own fresh subkey and deletes that subtree in finally, so runs neither
 * collide nor leave values behind.
 */
using Microsoft.Win32;
using Xunit;

namespace IjChkLimit.Tests
{
    public class CsPubFuncTests
    {
        // _GetDebugDays is protected, so the test reaches it from a subclass.
        class DebugDaysReader : CsPubFunc
        {
            public static bool Read(out int debugDays, string regKey) => _GetDebugDays(out debugDays, regKey);
        }

        /// <summary>
        /// A new GUID per call keeps concurrent or repeated runs apart under one shared test root.
        /// </summary>
        static string NewTestKey() => @"SOFTWARE\IjChkLimitTests\" + Guid.NewGuid().ToString("N");

        [Fact]
        public void SkipIndexFollowsTheDayBands()
        {
            // Probes band edges: 61 days gives slot 100, 60 and 31 give 1, 30 and 16 give 2, 15
            // and 8 give 3, 7 gives 4, 1 gives 10, and 0 or negative gives -1.
            var expected = new Dictionary<int, int>
            {
                [61] = 100, [60] = 1, [31] = 1, [30] = 2, [16] = 2, [15] = 3, [8] = 3,
                [7] = 4, [1] = 10, [0] = -1, [-5] = -1,
            };
            foreach (var pair in expected)
            {
                // Assert.True with a message, so a failure names the days value that broke.
                Assert.True(pair.Value == CsPubFunc._GetSkipIndex(pair.Key), $"days {pair.Key}");
            }
        }

        [Fact]
        public void SkipFlagIsStoredPerSlotAndOnlyForSlotsZeroToTen()
        {
            string regKey = NewTestKey();
            try
            {
                Assert.False(CsPubFunc._GetSkipFlag(2, regKey));

                CsPubFunc._SetSkipFlag(2, regKey, true);
                Assert.True(CsPubFunc._GetSkipFlag(2, regKey));
                Assert.False(CsPubFunc._GetSkipFlag(3, regKey));

                CsPubFunc._SetSkipFlag(2, regKey, false);
                Assert.False(CsPubFunc._GetSkipFlag(2, regKey));

                // Slots outside 0 to 10 are never written: reading slot 100 still yields true and
                // slot -1 false, whatever was set.
                CsPubFunc._SetSkipFlag(100, regKey, false);
                CsPubFunc._SetSkipFlag(-1, regKey, true);
                Assert.True(CsPubFunc._GetSkipFlag(100, regKey));
                Assert.False(CsPubFunc._GetSkipFlag(-1, regKey));
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regKey)!)
                {
                    // Clearing slot 2 overwrote its value rather than deleting it, and neither
                    // out-of-range call added a value.
                    Assert.Equal(new[] { "SkipFlag_2" }, key.GetValueNames());
                }
            }
            finally
            {
                // Passing false means no exception if the key was never created.
                Registry.CurrentUser.DeleteSubKeyTree(regKey, false);
            }
        }

        [Fact]
        public void DebugDaysIsReadOnlyFromADword()
        {
            string regKey = NewTestKey();
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(regKey))
                {
                    key.SetValue("DebugDays", 5, RegistryValueKind.DWord);
                }
                Assert.True(DebugDaysReader.Read(out int days, regKey));
                Assert.Equal(5, days);

                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(regKey))
                {
                    key.SetValue("DebugDays", "5", RegistryValueKind.String);
                }
                // Only a DWORD counts: the same number stored as a string makes the read fail and
                // sets days to 0.
                Assert.False(DebugDaysReader.Read(out days, regKey));
                Assert.Equal(0, days);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(regKey, false);
            }
        }
    }
}
