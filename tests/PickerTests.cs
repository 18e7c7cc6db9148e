/*
 * Exercises the colour picker view model's linked hex, RGB, HSB and CMYK fields, its copy commands
 * and the colour-name converter. It also covers the screen pick, which goes through a requester
 * delegate the test replaces, and the QR decoder, run against codes saved by the QR generator. The
 * tests share a fake dialog service that records clipboard text and supplies a save path, so each
 * result is read back from that fake.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using SkiaSharp;
using ZalviDex.UI.Converters;
using ZalviDex.UI.Services;
using ZalviDex.UI.ViewModels;
using ZalviDex.UI.Views;

namespace ZalviDex.Tests
{
    /// <summary>
    /// The colour picker's fields and copies, its pick from screen, and QR decoding of the generator's codes.
    /// </summary>
    public class PickerTests
    {
        [AvaloniaFact]
        public async Task ColorPicker_KeepsTheFieldsInStep_IgnoresABadHex_AndCopiesEachFormat()
        {
            var dialogs = new ToolsTests.FakeDialogService();
            // Setting HexCode alone must drive every other field. #3366CC splits into 0x33, 0x66
            // and 0xCC, which are 51, 102 and 204.
            var vm = new ColorPickerViewModel(dialogs, Colors.White) { HexCode = "#3366CC" };
            Assert.Equal(("51", "102", "204"), (vm.RedValue, vm.GreenValue, vm.BlueValue));
            // Max 204 and min 51 give a delta of 153. Brightness is 204/255 = 80 and saturation
            // 153/204 = 75. With blue largest, hue is 60 × ((51 − 102)/153 + 4) = 220.
            Assert.Equal(("220", "75", "80"), (vm.HueValue, vm.SaturationValue, vm.BrightnessValue));
            // Key is 1 − 204/255 = 20. Cyan is (0.8 − 0.2)/0.8 = 75 and magenta (0.8 − 0.4)/0.8 =
            // 50. Yellow is 0 because blue is the largest channel.
            Assert.Equal(("75", "50", "0", "20"), (vm.CyanValue, vm.MagentaValue, vm.YellowValue, vm.KeyValue));

            // A hex that does not parse leaves the selected colour as it was.
            vm.HexCode = "#GG00";
            Assert.Equal(Color.Parse("#3366CC"), vm.SelectedColor);
            vm.RedValue = "255";
            Assert.Equal("#FF66CC", vm.HexCode);
            // Full key turns the colour black whatever the other CMYK fields hold.
            vm.KeyValue = "100";
            Assert.Equal("#000000", vm.HexCode);
            // Typed key by key, so prefixes such as "1" and "12" each go through a recalculation
            // first. Hue 120 at 50% saturation and brightness gives max 127.5 → 128 (0x80) for
            // green and min 63.75 → 64 (0x40) for red and blue.
            Type(v => vm.HueValue = v, "120");
            Type(v => vm.SaturationValue = v, "50");
            Type(v => vm.BrightnessValue = v, "50");
            Assert.Equal("#408040", vm.HexCode);
            // Each channel is 255 × (1 − ink) × (1 − key). Red is 255 × 0.8 × 0.9 = 183.6 → 184
            // (0xB8), green 255 × 0.6 × 0.9 = 137.7 → 138 (0x8A), and blue 255 × 0.4 × 0.9 = 91.8
            // → 92 (0x5C).
            Type(v => vm.CyanValue = v, "20");
            Type(v => vm.MagentaValue = v, "40");
            Type(v => vm.YellowValue = v, "60");
            Type(v => vm.KeyValue = v, "10");
            Assert.Equal("#B88A5C", vm.HexCode);
            vm.SelectColorCommand.Execute(Colors.Red);

            string[] copies = new string[4];
            var commands = new[] { vm.CopyHexCommand, vm.CopyRgbCommand, vm.CopyHsbCommand, vm.CopyCmykCommand };
            // Each copy overwrites the fake clipboard, so its text is read right after the command
            // and before the next one runs.
            for (int i = 0; i < 4; i++)
            {
                await commands[i].ExecuteAsync(null);
                copies[i] = dialogs.ClipboardText!;
            }
            Assert.Equal(["#FF0000", "255, 0, 0", "0, 100%, 100%", "0%, 100%, 100%, 0%"], copies);
            // The status message reports only the last copy.
            Assert.Equal("Copied 0%, 100%, 100%, 0%", vm.StatusMessage);

            // A colour with a known name converts to that name, while #123456 comes out as its hex
            // code.
            var names = new ColorToNameConverter();
            Assert.Equal("Red", names.Convert(Colors.Red, typeof(string), null, CultureInfo.InvariantCulture));
            Assert.Equal("#123456", names.Convert(Color.Parse("#123456"), typeof(string), null, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Types the text into a field one key at a time, as a user does.
        /// </summary>
        private static void Type(Action<string> field, string text)
        {
            // Calls the setter with each prefix of the text, so "120" arrives as "1", "12", then
            // "120".
            for (int i = 1; i <= text.Length; i++) field(text[..i]);
        }

        [AvaloniaFact]
        public async Task PickFromScreen_SelectsThePixel_AddsItToTheRecentColors_AndCancelKeepsTheColor()
        {
            // White is the colour the picker opens with, and it is checked again at the end as
            // PreviousColor.
            var vm = new ColorPickerViewModel(new ToolsTests.FakeDialogService(), Colors.White);
            // Binding the dialog to the view model sets PickFromScreenRequester, as the next
            // assert checks. The test then swaps in its own delegate so no real screen capture
            // runs.
            var dialog = new ColorPickerDialog { DataContext = vm };
            Assert.NotNull(vm.PickFromScreenRequester);

            var picked = Color.Parse("#3366CC");
            // The requester answers with a pixel position and its colour, as a screen pick does.
            vm.PickFromScreenRequester = () => Task.FromResult<PointInfo?>(new PointInfo(new PixelPoint(5, 6), picked));
            await vm.PickFromScreenCommand.ExecuteAsync(null);
            Assert.Equal(picked, vm.SelectedColor);
            Assert.Equal([picked], vm.RecentColors);
            Assert.True(vm.HasRecentColors);
            // The message joins the hex code with the pixel's x and y.
            Assert.Equal("Picked #3366CC at 5, 6.", vm.StatusMessage);

            // A null answer is how a cancelled pick comes back.
            vm.PickFromScreenRequester = () => Task.FromResult<PointInfo?>(null);
            await vm.PickFromScreenCommand.ExecuteAsync(null);
            Assert.Equal(picked, vm.SelectedColor);
            // Cancelling changes neither the selected colour nor PreviousColor, which still holds
            // the colour the picker opened with.
            Assert.Equal(Colors.White, vm.PreviousColor);
        }

        [AvaloniaFact]
        public async Task QrDecode_FindsEveryCodeWithItsPreview_AndSaysWhenThereIsNone()
        {
            var dialogs = new ToolsTests.FakeDialogService();
            // Two 450-pixel halves side by side. Each code is drawn 400 pixels wide with a
            // 25-pixel margin, the first at 25–425 and the second at 475–875, so they never
            // overlap.
            using var picture = new SKBitmap(900, 450);
            using (var canvas = new SKCanvas(picture))
            {
                canvas.Clear(SKColors.White);
                foreach (var (text, x) in new[] { ("first code", 0), ("https://example.org/second", 450) })
                {
                    // The generator writes its PNG to the fake dialog's save path, and the file is
                    // then decoded back into a bitmap.
                    var path = Path.Combine(TestApp.TempRoot, $"qr{x}.png");
                    await new QrCodeGeneratorViewModel(new ToolsTests.FakeDialogService { SavePath = path }) { InputText = text }.SaveImageCommand.ExecuteAsync(null);
                    using var code = SKBitmap.Decode(path);
                    canvas.DrawBitmap(code, SKRect.Create(x + 25, 25, 400, 400));
                }
            }

            using var vm = new QrCodeDecodeResultsViewModel(dialogs, picture);
            // Results are sorted first, so the check does not depend on the order the decoder
            // finds the codes in.
            Assert.Equal(["first code", "https://example.org/second"], vm.Results.Select(r => r.ToString()).Order());
            Assert.All(vm.Results, result => Assert.NotNull(result.PreviewImage));
            Assert.Equal("2 QR code(s) found.", vm.StatusText);
            await vm.CopyAllCommand.ExecuteAsync(null);
            // Copy-all puts one result per line, so two codes give two lines.
            Assert.Equal(2, dialogs.ClipboardText!.Split(Environment.NewLine).Length);
            vm.SelectedResult = vm.Results[1];
            await vm.CopySelectedCommand.ExecuteAsync(null);
            Assert.Equal(vm.Results[1].Text, dialogs.ClipboardText);

            // A fresh bitmap with nothing drawn on it drives the no-result path and its status
            // text.
            using var blank = new SKBitmap(200, 200);
            using var none = new QrCodeDecodeResultsViewModel(dialogs, blank);
            Assert.Empty(none.Results);
            Assert.Equal("No QR code was found in the picture.", none.StatusText);
        }
    }
}
