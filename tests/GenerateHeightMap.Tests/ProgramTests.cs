/*
 * Drives the built height-map program end to end through a Terminal and checks the .obj file it
 * writes beside the input image. Each test saves a small image into its own temporary folder,
 * answers the three prompts Step1 (image path), Step2 (colour/height pairs) and Step3 (a number),
 * then answers n to end. Since the screen keeps its whole history, every wait asks for the nth
 * appearance of a prompt rather than just its presence.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace GenerateHeightmap2.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Colour/height pairs typed at Step2: red is 0, yellow 100 and green 200, so colours
        /// between two neighbours get heights in between.
        /// </summary>
        private const string Pairs = "ff0000/0 ffff00/100 00ff00/200";

        /// <summary>
        /// xUnit builds a fresh instance per test and disposes it afterwards, so each test gets its
        /// own folder, deleted with all its images and .obj files.
        /// </summary>
        private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory("ghm-");

        public void Dispose() => folder.Delete(true);

        // Saves an image whose rows are given as space-separated rrggbb codes.
        private string SaveImage(string name, ImageFormat format, params string[] rows)
        {
            string path = Path.Combine(folder.FullName, name);
            string[][] pixels = rows.Select(row => row.Split(' ')).ToArray();
            // Width is taken from the first row, so all rows must have the same number of codes.
            using var bitmap = new Bitmap(pixels[0].Length, pixels.Length);
            for (int y = 0; y < pixels.Length; y++)
            {
                for (int x = 0; x < pixels[y].Length; x++)
                {
                    bitmap.SetPixel(x, y, ColorTranslator.FromHtml("#" + pixels[y][x]));
                }
            }
            bitmap.Save(path, format);
            return path;
        }

        /// <summary>
        /// run is which appearance of each prompt to wait for: 1 for the first image, 2 for the one
        /// after answering y.
        /// </summary>
        private static void Generate(Terminal terminal, string image, int run)
        {
            terminal.WaitFor("Step1", run);
            terminal.Type(image);
            terminal.WaitFor("Step2", run);
            terminal.Type(Pairs);
            terminal.WaitFor("Step3", run);
            terminal.Type("10");
            terminal.WaitFor("続けて生成しますか？[y/n]", run);
        }

        /// <summary>
        /// n is pressed without Enter, and the assertion needs n straight after the question and
        /// the shell's exit line of 0 right below it.
        /// </summary>
        private static void Stop(Terminal terminal)
        {
            terminal.Press("n");
            terminal.WaitFor("[exit ");
            Assert.Contains("続けて生成しますか？[y/n]n\n[exit 0]", terminal.Screen);
        }

        // 0000ff lies in no entered segment, so it is left out like white.
        [Fact]
        public void Generate_writes_the_vertices_and_faces_of_the_coloured_pixels()
        {
            string image = SaveImage("map.png", ImageFormat.Png,
                "ff0000 ff8000 ffff0a 80ff00",
                "00ff00 ffffff ff0000 ffff00",
                "050000 00ff00 ff4000 0000ff");
            using var terminal = new Terminal();

            Generate(terminal, image, 1);
            Stop(terminal);

            // Lines starting with # are skipped. Columns step x by 10 and rows step z by 10, the
            // Step3 answer; white and 0000ff get no vertex, and face indices count only the kept
            // vertices from 1. For example, ff8000 has green 128 of 255 between red (0) and yellow
            // (100), so its height is 128/255×100 = 50.196083.
            Assert.Equal(new[]
            {
                "v 0 0 0", "v 10 50.196083 0", "v 20 100 0", "v 30 149.80392 0",
                "v 0 200 10", "v 20 0 10", "v 30 100 10",
                "v 0 0 20", "v 10 200 20", "v 20 25.098042 20",
                "f 1 5 2", "f 2 6 3", "f 3 6 4", "f 4 6 7",
                "f 5 8 9", "f 9 10 6", "f 6 10 7",
            }, File.ReadAllLines(image + ".obj").Where(line => !line.StartsWith("#")));
        }

        [Fact]
        public void Each_bad_answer_gets_its_error_and_the_same_question_again()
        {
            string image = SaveImage("map.png", ImageFormat.Png, "ff0000 ffff00", "00ff00 ff0000");
            string text = Path.Combine(folder.FullName, "map.txt");
            File.WriteAllText(text, "");
            using var terminal = new Terminal();

            (string question, string answer, string error)[] steps =
            {
                ("Step1", Path.Combine(folder.FullName, "none.png"), "エラー : 指定したファイルパスが存在しません。"),
                ("Step1", text, "エラー : 拡張子が不正です。"),
                ("Step2", "", "エラー : 入力が空です。"),
                ("Step2", "ff0000-0", "エラー : 入力が不正です(スラッシュの不足)。"),
                ("Step2", "gg0000/0", "エラー : 入力が不正です(数値入力)。"),
                ("Step2", "ff0000/1.5", "エラー : 入力が不正です(数値入力)。"),
                ("Step3", "abc", "エラー : 数値が不正です。"),
            };
            terminal.WaitFor("Step1");
            foreach (var (question, answer, error) in steps)
            {
                // Counts are taken before typing so the waits below need one more error and one
                // more copy of the same question than are already on screen.
                int asked = Terminal.Count(terminal.Screen, question);
                int errors = Terminal.Count(terminal.Screen, error);
                terminal.Type(answer);
                terminal.WaitFor(error, errors + 1);
                terminal.WaitFor(question, asked + 1);
                // after the last bad answer to a question, the good one
                if (answer == text) terminal.Type(image);
                if (answer == "ff0000/1.5") terminal.Type(Pairs);
            }
            terminal.Type("10");
            terminal.WaitFor("出力が完了しました！");
            Stop(terminal);

            // The 2×2 image has no white pixel, so all four pixels become vertices.
            Assert.Equal(4, File.ReadAllLines(image + ".obj").Count(line => line.StartsWith("v ")));
        }

        [Fact]
        public void Y_goes_on_at_Step1_another_key_asks_again_and_n_ends()
        {
            string png = SaveImage("first.png", ImageFormat.Png, "ff0000 ffff00", "00ff00 ff0000");
            string bmp = SaveImage("second.bmp", ImageFormat.Bmp, "ff0000 ffff00", "00ff00 ffffff");
            using var terminal = new Terminal();

            Generate(terminal, png, 1);
            // Pressing x without Enter must only repeat the question; Step1 still appearing once
            // shows no new run began.
            terminal.Press("x");
            terminal.WaitFor("続けて生成しますか？[y/n]", 2);
            Assert.Equal(1, Terminal.Count(terminal.Screen, "Step1"));
            terminal.Press("y");
            Generate(terminal, bmp, 2);
            Stop(terminal);

            // The white pixel drops the fourth vertex, leaving one triangle, and reading a .bmp
            // shows that format is accepted too.
            Assert.Equal(new[] { "v 0 0 0", "v 10 100 0", "v 0 200 10", "f 1 3 2" },
                File.ReadAllLines(bmp + ".obj").Where(line => !line.StartsWith("#")));
        }
    }
}
