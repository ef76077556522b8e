/*
 * xUnit tests that drive the form's job-XML building, image lookup and reply parsing through a
 * Harness, and check the exact elements, their order and their values. xUnit builds a fresh
 * instance for each test. The constructor therefore starts a harness and fills its Images cache
 * with 100.png and 200.png from the sample data, and Dispose shuts that harness down. Most tests
 * go through Build, which runs buildExpressCardXML for the registered serial, requires it to
 * return 0, and parses the XML handed back in the out slot.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace Device_Controller.Tests
{
    /// <summary>
    /// The rules the printer's job XML rests on: buildExpressCardXML, GetImage and the reading of
    /// the printer's reply. Images come from the cache under TempPath, or from the stand-in Job
    /// Server.
    /// </summary>
    public class BuildXmlTests : IDisposable
    {
        /// <summary>
        /// Every element a text line needs besides TextData. AMissingRequiredElementGivesMinusOne
        /// removes TextSide from it to get the failing case.
        /// </summary>
        private const string TextLine = "<TextPositionXY>1,2</TextPositionXY><TextSide>FRONT</TextSide><TextFontName>Arial</TextFontName><TextFontSize>9</TextFontSize>" +
            "<TextFontColor>0</TextFontColor><TextFontBold>FALSE</TextFontBold><TextFontItalic>FALSE</TextFontItalic><TextFontStrikeThru>FALSE</TextFontStrikeThru>";
        private readonly Harness _harness = new Harness();
        private readonly string _cache;

        public BuildXmlTests()
        {
            // With PRINTER_UNPLUGGED set, the printer stub answers every call with a nonzero code
            // and no reply. Nothing clears the variable, so it stays set for the rest of the test
            // process.
            Environment.SetEnvironmentVariable("PRINTER_UNPLUGGED", "1");
            _harness.Start();
            _cache = Path.Combine(_harness.TempPath, "Images");
            Directory.CreateDirectory(_cache);
            // File.Copy without overwrite throws when the target already exists, so this relies on
            // each harness starting with an empty TempPath.
            File.Copy(Path.Combine(Harness.Root, "stubs", "data", "images", "100.png"), Path.Combine(_cache, "100.png"));
            File.Copy(Path.Combine(Harness.Root, "stubs", "data", "images", "200.png"), Path.Combine(_cache, "200.png"));
        }

        public void Dispose()
        {
            _harness.Dispose();
        }

        private XmlNode Build(string definition)
        {
            // The third slot is the out parameter; after Call returns it holds the built XML, or
            // an error text when the call fails.
            object[] args = { Harness.Registered, definition, null };
            Assert.Equal(0, _harness.Call("buildExpressCardXML", args));
            XmlDocument built = new XmlDocument();
            built.LoadXml((string)args[2]);
            return built.DocumentElement;
        }

        private static string Sample(string name)
        {
            return File.ReadAllText(Path.Combine(Harness.Root, "stubs", "data", "queue", name));
        }

        private static string Image(string layer, string side, string id)
        {
            return "<Image><ImageLayer>" + layer + "</ImageLayer><ImageSide>" + side + "</ImageSide><ImageScaleXYWH>0,0,10,10</ImageScaleXYWH><ImageID>" + id + "</ImageID></Image>";
        }

        [Fact]
        public void BackgroundAndForegroundImagesAreNumberedInOneSequence()
        {
            // The images come in the order F1 foreground, B1 background, O1 overlay, B2
            // background. Backgrounds are numbered first, in their own order, then foregrounds,
            // and the overlay gets no number: 1 is B1, 2 is B2, 3 is F1.
            XmlNode d2t2 = Build("<CardJob><CardTemplate><Images>" + Image("FOREGROUND", "F1", "200") + Image("BACKGROUND", "B1", "100") +
                Image("OVERLAY", "O1", "100") + Image("BACKGROUND", "B2", "200") + "</Images></CardTemplate></CardJob>").SelectSingleNode("D2T2");

            Assert.Equal("TRUE", d2t2["PrintImageEnabled"].InnerText);
            Assert.Equal("3", d2t2["NumImages"].InnerText);
            Assert.Equal("B1 B2 F1", d2t2["ImageSide1"].InnerText + " " + d2t2["ImageSide2"].InnerText + " " + d2t2["ImageSide3"].InnerText);
            Assert.Null(d2t2["ImageSide4"]);
            // Image 3 is F1, whose ID is 200, so its data is the base64 of the cached 200.png.
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(Path.Combine(_cache, "200.png"))), d2t2["ImageData3"].InnerText);
            Assert.Equal("png", d2t2["ImageType3"].InnerText);
        }

        [Fact]
        public void TextLinesCarryTheirOptionalElementsOnlyWhenGiven()
        {
            XmlNode d2t2 = Build(Sample("01-member-card.xml")).SelectSingleNode("D2T2");

            Assert.Equal("TRUE", d2t2["PrintTextEnabled"].InnerText);
            Assert.Equal("2", d2t2["NumTextDataLines"].InnerText);
            Assert.Equal("JANE SAMPLE", d2t2["TextData1"].InnerText);
            Assert.Equal("0", d2t2["TextFormatFlags1"].InnerText);
            Assert.Equal("TRUE", d2t2["TextFontUnderline1"].InnerText);
            Assert.Equal("500", d2t2["TextKeyLineRight1"].InnerText);
            Assert.Equal("MEMBER SINCE 2026", d2t2["TextData2"].InnerText);
            Assert.Null(d2t2["TextFormatFlags2"]);
            Assert.Null(d2t2["TextFontUnderline2"]);
            Assert.Null(d2t2["TextKeyLine2"]);
        }

        [Fact]
        public void EmbossLinesCarryTheirOptionalElementsOnlyWhenGiven()
        {
            XmlNode emboss = Build(Sample("01-member-card.xml")).SelectSingleNode("Emboss");
            Assert.Equal("TRUE", emboss["EmbossEnabled"].InnerText);
            Assert.Equal("4000 1234 5678 9010", emboss["EmbossData1"].InnerText);
            Assert.Null(emboss["TextFormatFlags1"]);
            Assert.Null(emboss["EmbossKeyLine1"]);

            // The gift card has one emboss line, and that line gives a format flag of 1 and a
            // right key line of 400.
            emboss = Build(Sample("02-gift-card.xml")).SelectSingleNode("Emboss");
            Assert.Equal("1", emboss["EmbossDataLines"].InnerText);
            Assert.Equal("1", emboss["TextFormatFlags1"].InnerText);
            Assert.Equal("400", emboss["EmbossKeyLineRight1"].InnerText);

            // Without an Emboss section the output has only EmbossEnabled FALSE, with no line
            // count.
            emboss = Build("<CardJob><CardTemplate/></CardJob>").SelectSingleNode("Emboss");
            Assert.Equal("<Emboss><EmbossEnabled>FALSE</EmbossEnabled></Emboss>", emboss.OuterXml);
        }

        [Fact]
        public void TracksAreWrittenWhenEnabledLeftEmptyWhenNotAndLeftOutWhenAbsent()
        {
            // Track1's " true " still enables it, so its text is trimmed and compared without
            // case. Track2 is disabled, so it gets an empty TrackData2 and no BPI. Track3 is
            // absent and is left out. StripeRetry 3 and Coercivity AUTO are the defaults.
            XmlNode encode = Build("<CardJob><CardTemplate><Encode><Track1><TrackEnabled> true </TrackEnabled><TrackData>T1</TrackData><TrackBPI>210</TrackBPI></Track1>" +
                "<Track2><TrackEnabled>FALSE</TrackEnabled><TrackData>T2</TrackData></Track2></Encode></CardTemplate></CardJob>").SelectSingleNode("MagEncode");
            Assert.Equal("<MagEncode><StripeRetry>3</StripeRetry><NumTracks>3</NumTracks><Coercivity>AUTO</Coercivity><MagEncodeEnable>TRUE</MagEncodeEnable>" +
                "<TrackData1>T1</TrackData1><TrackBPI1>210</TrackBPI1><TrackData2></TrackData2></MagEncode>", encode.OuterXml);

            // An Encode section with no tracks gives NumTracks 0, turns encoding off and writes
            // all three TrackData elements empty, while keeping the given Coercivity.
            encode = Build("<CardJob><CardTemplate><Encode><Coercivity>HIGH</Coercivity></Encode></CardTemplate></CardJob>").SelectSingleNode("MagEncode");
            Assert.Equal("<MagEncode><StripeRetry>3</StripeRetry><NumTracks>0</NumTracks><Coercivity>HIGH</Coercivity><MagEncodeEnable>FALSE</MagEncodeEnable>" +
                "<TrackData1></TrackData1><TrackData2></TrackData2><TrackData3></TrackData3></MagEncode>", encode.OuterXml);

            // With no Encode section, only MagEncodeEnable FALSE is written.
            encode = Build("<CardJob><CardTemplate/></CardJob>").SelectSingleNode("MagEncode");
            Assert.Equal("<MagEncode><MagEncodeEnable>FALSE</MagEncodeEnable></MagEncode>", encode.OuterXml);
        }

        [Fact]
        public void DeviceSettingsTakeTheirDefaultsWhenNotGiven()
        {
            const string defaults = "<SplitRibbon>FALSE</SplitRibbon><Dither>Optimized For Graphics</Dither><ColorManagement>System Color Management</ColorManagement>" +
                "<RotateFront>FALSE</RotateFront><RotateBack>FALSE</RotateBack><Orientation>LANDSCAPE</Orientation>";
            // The CardInfo hopper index goes to CommandInfo/CardHopperIndex. A template with no
            // Print section still gets NumTextDataLines 0, but no NumImages.
            XmlNode built = Build("<CardJob><CardInfo><HopperIndex>2</HopperIndex></CardInfo><CardTemplate/></CardJob>");
            Assert.Equal("<D2T2>" + defaults + "<PrintImageEnabled>FALSE</PrintImageEnabled><PrintTextEnabled>FALSE</PrintTextEnabled><NumTextDataLines>0</NumTextDataLines></D2T2>",
                built.SelectSingleNode("D2T2").OuterXml);
            Assert.Equal("2", built.SelectSingleNode("CommandInfo/CardHopperIndex").InnerText);

            built = Build("<CardJob><CardTemplate><DeviceSettings><RotateBack>TRUE</RotateBack></DeviceSettings><Print><Line><TextData>A</TextData>" + TextLine + "</Line></Print></CardTemplate></CardJob>");
            // Overriding one setting keeps the others at their defaults and in the same order.
            // StartsWith is used because the text line's elements follow.
            Assert.StartsWith("<D2T2>" + defaults.Replace("<RotateBack>FALSE", "<RotateBack>TRUE") + "<PrintImageEnabled>FALSE</PrintImageEnabled><PrintTextEnabled>TRUE</PrintTextEnabled>",
                built.SelectSingleNode("D2T2").OuterXml);
        }

        [Fact]
        public void AMissingRequiredElementGivesMinusOne()
        {
            object[] args = { Harness.Registered, "<CardJob><CardTemplate><Print><Line><TextData>A</TextData>" + TextLine.Replace("<TextSide>FRONT</TextSide>", "") + "</Line></Print></CardTemplate></CardJob>", null };
            Assert.Equal(-1, _harness.Call("buildExpressCardXML", args));
            Assert.StartsWith("Error:", (string)args[2]);
        }

        [Fact]
        public void GetImageTakesTheCachedFileWhoseNameIsTheIDBeforeTheDot()
        {
            File.Copy(Path.Combine(_cache, "100.png"), Path.Combine(_cache, "421.png"));
            File.Copy(Path.Combine(_cache, "200.png"), Path.Combine(_cache, "42.png"));
            // Both 42.png and 421.png begin with "42". Only the file whose whole name before the
            // dot equals the ID is taken, so the data comes from 42.png, the copy of 200.png.
            object[] args = { "42", Harness.Registered, null };
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(Path.Combine(_cache, "42.png"))), _harness.Call("GetImage", args));
            // The type is the file extension without its dot.
            Assert.Equal("png", args[2]);
        }

        [Fact]
        public void GetImageAsksTheServerForAnIDOutsideTheCache()
        {
            string webResult;
            // A real JobServer client is set so that a miss in the cache goes to the server.
            _harness.Form.JSWS = new JobServer(Harness.Registered, out webResult);
            File.Copy(Path.Combine(_cache, "100.png"), Path.Combine(_harness.TempPath, "outside.png"));

            // The ID "../outside" would reach TempPath/outside.png if it were used as a path. The
            // empty data and type show that it isn't. The stub server compares IDs with file names
            // without their extensions, so it finds no image of that ID either.
            object[] args = { "../outside", Harness.Registered, null };
            Assert.Equal(String.Empty, _harness.Call("GetImage", args));
            Assert.Equal(String.Empty, args[2]);
        }

        [Fact]
        public void AReplyThatIsNotXmlGives99AndLeavesTheFields()
        {
            FormEC500.ExpressCardResponse response = new FormEC500.ExpressCardResponse();
            // ReturnCode is set beforehand to show that a reply which fails to parse leaves the
            // fields as they were, while the method returns 99 and fills in the message.
            response.ReturnCode = "7";
            string message;
            Assert.Equal(99, response.setResponse("Card jam", out message));
            Assert.NotEmpty(message);
            Assert.Equal("7", response.ReturnCode);
        }
    }
}
