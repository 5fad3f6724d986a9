/*
 * Unit tests for FidoKeyManager.Components helpers and for the firmware gate in
 * MainViewModel.DeviceProperties: config persistence, version parsing and comparison, byte and
 * string utilities, device-path classification, debounced work and collections that dispose their
 * items. The tests use only public calls and check results and side effects, such as the
 * config.xml text or the Disposed flags. ConfigTests changes the process-wide working directory,
 * so it runs in a collection that xUnit does not run in parallel with others. Each test gets its
 * own temporary directory, and Dispose deletes that directory after restoring the old working
 * directory.
 */
using System.Text;
using FidoKeyManager.Components;
using FidoKeyManager.ViewModels;
using Xunit;

namespace FidoKeyManager.Tests;

/// <summary>
/// Config reads and writes config.xml relative to the current directory, which is shared by the
/// whole process, so tests that change it must not overlap with other tests.
/// </summary>
[CollectionDefinition("CurrentDirectory", DisableParallelization = true)]
public class CurrentDirectoryCollection;

[Collection("CurrentDirectory")]
public class ConfigTests : IDisposable
{
    private readonly string _oldDirectory = Directory.GetCurrentDirectory();
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh, uniquely named
    /// directory with no config.xml in it.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("t2cfg").FullName;

    public ConfigTests() => Directory.SetCurrentDirectory(_directory);

    public void Dispose()
    {
        // The old directory is restored before the delete, because the temporary directory cannot
        // be removed while it is still the working directory.
        Directory.SetCurrentDirectory(_oldDirectory);
        Directory.Delete(_directory, true);
    }

    [Fact]
    public void SaveThenLoad_RoundTripsThroughConfigXmlInTheWorkingDirectory()
    {
        Config.Save("Culture", "ja-JP");
        Config.Save("MaxRetryCount", "8");
        // Saving Culture a second time replaces the first value: the load gives "es-ES", and the
        // other key keeps "8".
        Config.Save("Culture", "es-ES");

        Assert.Equal(("es-ES", "8"), (Config.Load("Culture"), Config.Load("MaxRetryCount")));
        var xml = File.ReadAllText(Path.Combine(_directory, "config.xml"));
        // Splitting on "<Culture>" and skipping the first piece leaves one piece per element, so
        // exactly one piece means the second save overwrote the element instead of adding another.
        Assert.Single(xml.Split("<Culture>").Skip(1));
    }

    [Fact]
    public void Load_MissingFileOrKey_GivesEmpty()
    {
        // No config.xml exists yet, so the missing file must give "" rather than throw.
        Assert.Equal("", Config.Load("Culture"));
        Config.Save("IsUserMode", "True");
        // The file now exists but has no DefaultSoPin element, which must also give "".
        Assert.Equal("", Config.Load("DefaultSoPin"));
    }
}

public class VersionTests
{
    [Theory]
    [InlineData("1.04.00.0", "1.03.00.13", 1)]
    [InlineData("1.00.00.8", "1.00.00.15", -1)]
    [InlineData("1.04", "1.04.00.0", 0)]
    [InlineData("", "1.00.00.0", -1)]
    public void CompareVersions_ComparesPartsAsNumbers(string x, string y, int sign)
    {
        // Only the sign is checked, because the comparer may return any magnitude.
        Assert.Equal(sign, Math.Sign(VersionUtils.CompareVersions.Compare(x, y)));
    }

    [Theory]
    [InlineData("THD89 V1.04.00.13", "1.04.00.13")]
    [InlineData("FW 2.1 build 3.4", "2.1")]
    [InlineData("V2", "")]
    [InlineData(null, "")]
    public void ExtractVersion_TakesTheFirstDottedNumber(string? text, string expected)
    {
        Assert.Equal(expected, VersionUtils.ExtractVersion(text));
    }

    [Theory]
    [InlineData("1.03.00.13", true, true)]
    [InlineData("1.03.00.9", false, true)]
    [InlineData("1.00.00.15", false, true)]
    [InlineData("1.00.00.7", false, false)]
    [InlineData("", false, false)]
    public void DeviceProperties_GatePkiAndOtpOnMinimumFirmware(string firmware, bool pki, bool otp)
    {
        var nfcCard = new MainViewModel.DeviceProperties { OtpMinVersion = "1.00.00.8", PkiMinVersion = "1.03.00.13" };
        Assert.Equal((pki, otp), (nfcCard.HasPki(firmware), nfcCard.HasOtp(firmware)));
    }
}

public class UtilsTests
{
    [Fact]
    public void JoinWords_JoinsSplitResourceTextAroundNumbers()
    {
        Assert.Equal("PIN length must be 4 to 63 characters",
            Utils.JoinWords(["PIN length must be ", "4", " to ", "63", " characters"]));
        // Also accepted as separate arguments. Empty pieces add nothing, so the trailing "" leaves
        // the text ending in "8".
        Assert.Equal(", Retries left 8", Utils.JoinWords(",", "Retries left ", "8", ""));
    }

    [Theory]
    [InlineData("3B8F", "FFF0", "3B80")]
    [InlineData("3B8F01", "FFF0", "3B80")]
    public void AndBytes_MasksAnAtrToTheShorterLength(string atr, string mask, string expected)
    {
        Assert.Equal(expected, Convert.ToHexString(Utils.AndBytes(Convert.FromHexString(atr), Convert.FromHexString(mask))));
    }

    [Theory]
    [InlineData("Token 1                         ", "Token 1")]
    [InlineData("AB\0\0  ", "AB")]
    [InlineData(null, "")]
    public void BytesToString_DropsPkcs11PaddingAndNuls(string? field, string expected)
    {
        Assert.Equal(expected, Utils.BytesToString(field == null ? null : Encoding.UTF8.GetBytes(field)));
    }

    [Theory]
    [InlineData(@"\\?\hid#vid_1ea8&pid_fc25#7&1a2b&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}", Utils.Type.Usb)]
    [InlineData(@" \\?\hid#vid_1ea8&pid_fc25", Utils.Type.Usb)]
    [InlineData("/dev/hidraw3", Utils.Type.Usb)]
    [InlineData("ACS ACR1252 1S CL Reader PICC 0", Utils.Type.Nfc)]
    public void GetDeviceType_TellsHidPathsFromReaderNames(string path, Utils.Type expected)
    {
        Assert.Equal(expected, path.GetDeviceType());
    }

    [Theory]
    [InlineData(@"\\?\HID#VID_1EA8&PID_FC25", @" \\?\hid#vid_1ea8&pid_fc25", true)]
    [InlineData(@"\\?\hid#vid_1ea8&pid_fc25", @"\\?\hid#vid_1ea8&pid_fc26", false)]
    public void IsDevicePathEqual_IgnoresCaseAndBlanks(string a, string b, bool expected)
    {
        Assert.Equal(expected, Utils.IsDevicePathEqual(a, b));
    }
}

public class CollectionsTests
{
    private sealed class Item : IDisposable
    {
        public bool Disposed;
        public void Dispose() => Disposed = true;
    }

    [Fact]
    public async Task DebouncedTask_RunsOnlyTheLastWorkAndCancelDropsIt()
    {
        using var task = new DebouncedTask();
        int ran = 0;
        var done = new TaskCompletionSource();
        task.Start(TimeSpan.FromMilliseconds(100), () => { ran |= 1; return Task.CompletedTask; });
        // This second Start comes within the first one's 100 ms delay, so only it should run,
        // which leaves ran at exactly 2.
        task.Start(TimeSpan.FromMilliseconds(100), () => { ran |= 2; done.SetResult(); return Task.CompletedTask; });
        await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(2, ran);

        task.Start(TimeSpan.FromMilliseconds(50), () => { ran |= 4; return Task.CompletedTask; });
        // Cancel before the 50 ms delay ends must drop the work. The 300 ms wait gives it time to
        // run if it had not been dropped.
        task.Cancel();
        await Task.Delay(300);
        Assert.Equal(2, ran);
    }

    [Fact]
    public void DisposableList_DisposesRemovedItemsAndTheRestOnDispose()
    {
        Item a = new(), b = new();
        var list = new DisposableList<Item> { a, b };
        // Remove must dispose a only, leaving b alive until the list itself is disposed.
        list.Remove(a);
        Assert.Equal((true, false), (a.Disposed, b.Disposed));
        list.Dispose();
        Assert.True(b.Disposed);
    }

    [Fact]
    public void DisposableObservableCollection_DisposesOnRemoveAndClear()
    {
        Item a = new(), b = new();
        var list = new DisposableObservableCollection<Item> { a, b };
        // Both RemoveAt and Clear must dispose the items they take out.
        list.RemoveAt(0);
        Assert.Equal((true, false), (a.Disposed, b.Disposed));
        list.Clear();
        Assert.True(b.Disposed);
    }
}
