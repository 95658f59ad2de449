/*
 * Turns a color-coded elevation image into a Wavefront OBJ height-field mesh. Master asks for an
 * image path, an ordered list of color/elevation pairs and the ground distance per pixel. It then
 * reads the pixels and gives each one an elevation by interpolating between adjacent listed
 * colors. Next it writes one vertex per mapped pixel and triangles over each 2x2 pixel cell. The
 * three passes must run in order: the elevation grid feeds the vertex pass, which fills the index
 * grid that the face pass reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace GenerateHeightmap2
{
    class Program
    {
        /// <summary>
        /// Prints the banner, then runs one full generation per Master call for as long as the user
        /// answers y.
        /// </summary>
        static void Main()
        {

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(" ハイトマップ生成システムJP from 色高度図 ");
            Console.ResetColor();
            Console.WriteLine("Copyright (c)2022 QuaveVik");
            Console.WriteLine();
            Console.WriteLine();

            while (Master()) ;


            Environment.Exit(0);

        }

        /// <summary>
        /// Runs one interactive generation and returns true when the user asks to generate again.
        /// </summary>
        private static bool Master()
        {
            string imgPath;

            // The extension check lower-cases the input first, so ".PNG" is accepted as well.
            List<string> availableExtensions = new List<string>() { ".png", ".jpeg", ".jpg", ".bmp"};

            do
            {
                Console.WriteLine("Step1 : 3Dデータ生成元画像のパスを入力してください。");
                // A null read (closed input) becomes "", which fails File.Exists and re-prompts.
                imgPath = Console.ReadLine() ?? "";

                if (!File.Exists(imgPath))
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.BackgroundColor = ConsoleColor.White;
                    Console.WriteLine("エラー : 指定したファイルパスが存在しません。再度入力しなおしてください。");
                    Console.ResetColor();
                    continue;
                }
                if (!availableExtensions.Contains(Path.GetExtension(imgPath).ToLower()))
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.BackgroundColor = ConsoleColor.White;
                    Console.WriteLine("エラー : 拡張子が不正です。使用可能な拡張子は、.png .jpeg .jpg .bmpのいずれかです。");
                    Console.ResetColor();
                    continue;
                }
                break;
            } while (true);



            Console.WriteLine();


            string[] colorElevationRelations;
            List<Color> colors = new List<Color>();
            List<float> elevations = new List<float>();

            do
            {
                Console.WriteLine("Step2 : 元画像の色(純色)と標高の関係(小さい順)を入力してください。白(ffffff)は出力されません。");
                Console.WriteLine("例 : カラーコード(#不要)/標高(整数)");
                
                // Pairs are separated by single spaces, for example "ff0000/0 ffff00/500". Each
                // space yields a token, so a double space gives an empty token, and that token
                // fails the slash check.
                colorElevationRelations = (Console.ReadLine() ?? "").Split(' ');

                if (string.IsNullOrEmpty(colorElevationRelations[0]))
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.BackgroundColor = ConsoleColor.White;
                    Console.WriteLine("エラー : 入力が空です。再度入力しなおしてください。");
                    Console.ResetColor();
                    continue;
                }

                foreach (string colorElevationRelation in colorElevationRelations)
                {
                    // Any bad token clears both lists and abandons the whole line. The empty lists
                    // make the check after the loop re-prompt.
                    if (!colorElevationRelation.Contains('/'))
                    {
                        colors.Clear();
                        elevations.Clear();
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.BackgroundColor = ConsoleColor.White;
                        Console.WriteLine("エラー : 入力が不正です(スラッシュの不足)。再度入力しなおしてください。");
                        Console.ResetColor();
                        break;
                    }
                    // The color must be exactly six hex characters and the elevation an integer.
                    // Only the first two slash-separated parts are read. Ascending order is not
                    // checked; pairs are used in the order typed.
                    if(IsHexDigit(colorElevationRelation.Split('/')[0]) 
                        && colorElevationRelation.Split('/')[0].Length == 6 
                        && int.TryParse(colorElevationRelation.Split('/')[1],out var elevation)
                        )
                    {
                        colors.Add(GenerateColorFromHexDigit(colorElevationRelation.Split('/')[0]));
                        elevations.Add(elevation);
                    }
                    else
                    {
                        colors.Clear();
                        elevations.Clear();
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.BackgroundColor = ConsoleColor.White;
                        Console.WriteLine("エラー : 入力が不正です(数値入力)。再度入力しなおしてください。");
                        Console.ResetColor();
                        break;
                    }

                }

                // A non-empty list means every token parsed, because any failure cleared both
                // lists.
                if(colors.Count > 0)
                {
                    break;
                }


            } while (true);

            Console.WriteLine();


            float perPx;

            do
            {
                Console.WriteLine("Step3 : 1pxあたりの実際の平面距離(m、単位不要)を入力してください。#13の場合は約10mです。");
                // A null read parses "0", which is accepted. Zero passes the check; only negative
                // values and unparsable text are rejected.
                var flag = float.TryParse(Console.ReadLine() ?? "0", out perPx);
                if (perPx < 0 || !flag)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.BackgroundColor = ConsoleColor.White;
                    Console.WriteLine("エラー : 数値が不正です。再度入力しなおしてください。");
                    Console.ResetColor();
                    continue;
                }
                break;
            } while (true);

            Console.WriteLine();
            Console.WriteLine();

            Console.WriteLine("画像を処理中です...");

            // Counts are derived from the image size. A 100x80 image gives 8000 pixels and 99*79 =
            // 7821 grid cells for faces.
            Bitmap bmp = new Bitmap(imgPath);
            int all = bmp.Width * bmp.Height;

            int polygonAll = (bmp.Width - 1) * (bmp.Height - 1);


            Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            // Requesting Format32bppRgb makes every pixel four bytes, stored blue, green, red,
            // unused, whatever the file's own format.
            BitmapData bmpData = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);

            float[,] elevationDatas = new float[bmp.Width,bmp.Height];

            Console.CursorVisible = false;

            Console.Write($"標高計算中    | -------------------------------------------------- {0}/{all}");
            Console.SetCursorPosition(0, Console.CursorTop);

            try
            {

                // Copies the locked rows, including any stride padding, into a managed array so
                // they can be indexed directly.
                byte[] pixelBuffer = new byte[bmpData.Stride * bmp.Height];

                Marshal.Copy(bmpData.Scan0, pixelBuffer, 0, pixelBuffer.Length);


                for (int y = 0; y < bmp.Height; y++)
                {
                    for (int x = 0; x < bmp.Width; x++)
                    {
                        // Stride is used for the row offset rather than Width*4, so that padding
                        // at row ends is skipped.
                        int idx = y * bmpData.Stride + x * 4;
                        byte pxB = pixelBuffer[idx + 0];
                        byte pxG = pixelBuffer[idx + 1];
                        byte pxR = pixelBuffer[idx + 2];

                        // Pure white stays unmapped. short.MaxValue marks "no data" for the later
                        // passes.
                        if(pxR == 255 && pxG == 255 && pxB == 255)
                        {
                            // nothing...
                            elevationDatas[x, y] = short.MaxValue;
                        }
                        else
                        {
                            // A pixel with two channels both at 255 or both at 0 is treated as a
                            // pure hue and snapped. Its lowest channel is set to 0 unless already
                            // 0, and its highest to 255 unless already 255. For example
                            // (255,255,10) becomes (255,255,0), and (0,0,240) becomes (0,0,255).
                            // Other pixels are used unchanged.
                            if(pxR == 255 && pxG == 255 || pxR == 255 && pxB == 255 || pxG == 255 && pxB == 255 || pxR == 0 && pxG == 0 || pxR == 0 && pxB == 0 || pxG == 0 && pxB == 0)
                            {
                                // On ties the check goes R, then G, then B, so only the first
                                // matching channel is changed.
                                int min = Min(pxR, pxG, pxB);
                                if(min != 0)
                                {
                                    if (min == pxR) pxR = 0;
                                    else if (min == pxG) pxG = 0;
                                    else pxB = 0;
                                }
                                int max = Max(pxR, pxG, pxB);
                                if (max != 255)
                                {
                                    if (max == pxR) pxR = 255;
                                    else if (max == pxG) pxG = 255;
                                    else pxB = 255;
                                }
                            }

                            // Set as the default so that a pixel matching no color pair is left
                            // unmapped.
                            elevationDatas[x, y] = short.MaxValue;
                            // Walks adjacent color pairs, and the first pair whose per-channel
                            // ranges contain the pixel wins. With a single color there is no pair,
                            // so every non-white pixel stays unmapped.
                            for (int z = 0; z < colors.Count - 1; z++)
                            {
                                // Each channel must lie inclusively between the two colors'
                                // channels, in either order. A channel that is equal in both
                                // colors must match exactly.
                                if (IsBetween(pxR, colors[z].R, colors[z + 1].R) && IsBetween(pxG, colors[z].G, colors[z + 1].G) && IsBetween(pxB, colors[z].B, colors[z + 1].B))
                                {
                                    float m = 0;
                                    int c = 0;

                                    // Channels that are constant across the pair return -1 and are
                                    // left out of the average, so only changing channels set the
                                    // position.
                                    float deltaR = CalculateDelta(pxR, colors[z].R, colors[z + 1].R);
                                    if(deltaR != -1)
                                    {
                                        m += deltaR;
                                        c++;
                                    }
                                    float deltaG = CalculateDelta(pxG, colors[z].G, colors[z + 1].G);
                                    if (deltaG != -1)
                                    {
                                        m += deltaG;
                                        c++;
                                    }
                                    float deltaB = CalculateDelta(pxB, colors[z].B, colors[z + 1].B);
                                    if (deltaB != -1)
                                    {
                                        m += deltaB;
                                        c++;
                                    }
                                    // Averages the per-channel fractions. For the pair ff0000/0
                                    // and ffff00/100 with pixel (255,128,0), only G varies:
                                    // 128/255 ≈ 0.502, which gives an elevation of about 50.2. If
                                    // no channel varies (two identical colors), the fraction is 0
                                    // and the lower elevation is used.
                                    float x_m = c == 0 ? 0 : m / c;

                                    float y_m = (elevations[z + 1] - elevations[z]) * x_m + elevations[z];

                                    // (y - y1) = (y2 - y1) / (x2 - x1) * (x - x1)


                                    elevationDatas[x, y] = y_m;
                                    break;
                                }
                            }
                        }


                        // Rewrites the same console line each pixel. Moving the cursor back to
                        // column 0 makes the next write overwrite it.
                        Console.Write($"標高計算中    | {ProgressStringGenerate((float)(y * bmp.Width + x + 1) / all)} {y * bmp.Width + x + 1}/{all}");
                        Console.SetCursorPosition(0, Console.CursorTop);
                    }
                }

            }
            finally
            {
                bmp.UnlockBits(bmpData);
            }





            Console.Write("標高計算済    | ##################################################");
            Console.WriteLine();


            Console.Write($"頂点座標出力中| -------------------------------------------------- {0}/{all} [vertrix:0]");
            Console.SetCursorPosition(0, Console.CursorTop);


            // 出力
            FileStream fs = new FileStream($"{imgPath}.obj", FileMode.Create, FileAccess.Write);
            // The output path is the image path with ".obj" appended, for example map.png.obj.
            // FileMode.Create replaces any existing file.
            StreamWriter sw = new StreamWriter(fs);

            // Maps each pixel to its 1-based OBJ vertex index, matching OBJ's numbering. Zero
            // means the pixel has no vertex.
            int[,] exIds = new int[bmp.Width, bmp.Height];
            int currentIndex = 1;

            sw.WriteLine($"# 出力日時 : {DateTime.Now:yyyy年MM月dd日 HH時mm分ss秒}");
            sw.WriteLine("# このファイルは、「GenerateHightmap2」を使用して作成されました。");


            for (int y = 0; y < bmp.Height; y++)
            {
                for (int x = 0; x < bmp.Width; x++)
                {
                    float elevationValue = elevationDatas[x,y];
                    if(elevationValue != short.MaxValue)
                    {
                        // Writes x and z from the pixel column and row scaled by the metres per
                        // pixel, with elevation as the vertical y coordinate.
                        sw.WriteLine("v " + (x * perPx).ToString() + " " + elevationValue.ToString() + " " + (y * perPx).ToString());
                        exIds[x,y] = currentIndex;
                        currentIndex++;
                    }
                    Console.Write($"頂点座標出力中| {ProgressStringGenerate((float)(y * bmp.Width + x + 1) / all)} {y * bmp.Width + x + 1}/{all} [vertrix:{currentIndex}]");
                    Console.SetCursorPosition(0, Console.CursorTop);
                }
            }





            Console.Write("頂点座標出力済| ##################################################");
            Console.WriteLine();






            Console.Write($"ポリゴン出力中| -------------------------------------------------- {0}/{polygonAll}");
            Console.SetCursorPosition(0, Console.CursorTop);
            // Each cell uses pixels (x,y), (x,y+1), (x+1,y) and (x+1,y+1). Four present vertices
            // give two triangles and exactly one missing gives one triangle from the other three.
            // Two or more missing gives none.
            for (int y = 0; y < bmp.Height - 1; y++)
            {
                for (int x = 0; x < bmp.Width - 1; x++)
                {
                    string facesText = "";
                    if (exIds[x, y] == 0)
                    {
                        if(exIds[x, y + 1] != 0 && exIds[x + 1, y] != 0 && exIds[x + 1, y + 1] != 0)
                        {
                            facesText = $"{exIds[x, y + 1]},{exIds[x + 1, y + 1]},{exIds[x + 1, y]}";
                        }
                    }
                    else if(exIds[x, y + 1] == 0)
                    {
                        if(exIds[x + 1, y] != 0 && exIds[x + 1, y + 1] != 0)
                        {
                            facesText = $"{exIds[x, y]},{exIds[x + 1, y + 1]},{exIds[x + 1, y]}";
                        }
                    }
                    else if(exIds[x + 1, y] == 0)
                    {
                        if(exIds[x + 1, y + 1] != 0)
                        {
                            facesText = $"{exIds[x, y]},{exIds[x, y + 1]},{exIds[x + 1, y + 1]}";
                        }
                    }
                    else if(exIds[x + 1, y + 1] == 0)
                    {
                        facesText = $"{exIds[x, y]},{exIds[x, y + 1]},{exIds[x + 1, y]}";
                    }
                    else
                    {
                        // Both triangles are packed into one string separated by a space, with
                        // commas inside each triangle. The split below unpacks them into separate
                        // "f" lines.
                        facesText = $"{exIds[x, y]},{exIds[x, y + 1]},{exIds[x + 1, y]} {exIds[x + 1, y]},{exIds[x, y + 1]},{exIds[x + 1, y + 1]}"; 
                    }

                    if(!string.IsNullOrEmpty(facesText))
                    {
                        string[] faceTexts = facesText.Split(' ');
                        foreach (string faceText in faceTexts)
                        {
                            sw.WriteLine("f " + faceText.Split(',')[0] + " " + faceText.Split(',')[1] + " " + faceText.Split(',')[2]);
                        }
                    }

                    Console.Write($"ポリゴン出力中| {ProgressStringGenerate((float)(y * (bmp.Width - 1) + x + 1) / polygonAll)} {y * (bmp.Width - 1) + x + 1}/{polygonAll}");
                    Console.SetCursorPosition(0, Console.CursorTop);
                }
            }

            Console.Write("ポリゴン出力済| ##################################################");
            Console.WriteLine();

            Console.WriteLine("出力が完了しました！");

            // The writer is closed before the stream so that its buffered text is flushed to the
            // file.
            sw.Close();
            fs.Close();

            ConsoleKey key;
            do
            {
                // input
                Console.Write("続けて生成しますか？[y/n]");
                // Only Y or N ends the prompt. A newline is printed after other keys, except
                // Enter, so the prompt starts on a fresh line.
                key = Console.ReadKey(false).Key;

                // To next line
                if (key != ConsoleKey.Enter) Console.WriteLine();
            }
            while (key != ConsoleKey.Y && key != ConsoleKey.N);

            return key == ConsoleKey.Y;
                
        }











        /// <summary>
        /// Returns true for an empty string, so callers must also check the length.
        /// </summary>
        static bool IsHexDigit(string value)
        {
            foreach (char c in value)
            {
                if (!Uri.IsHexDigit(c)) return false;
            }

            return true;
        }


        /// <summary>
        /// Reads the string as RRGGBB hex pairs. It expects at least six hex characters, which the
        /// Step2 check guarantees.
        /// </summary>
        static Color GenerateColorFromHexDigit(string hexDigit)
        {
            int r = Convert.ToInt32(hexDigit.Substring(0, 2), 16);
            int g = Convert.ToInt32(hexDigit.Substring(2, 2), 16);
            int b = Convert.ToInt32(hexDigit.Substring(4, 2), 16);
            return Color.FromArgb(r, g, b);
        }


        /// <summary>
        /// Builds a 50-character bar with one '#' per 2% done. A progress of 0.5 gives 25 '#'
        /// followed by 25 '-'.
        /// </summary>
        static string ProgressStringGenerate(float progress)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 50; i++)
            {
                if (i < progress * 50)
                    sb.Append("#");
                else
                    sb.Append("-");
            }

            return sb.ToString();
        }


        /// <summary>
        /// Inclusive range test that accepts the bounds in either order. When both bounds are
        /// equal, only that exact value passes.
        /// </summary>
        static bool IsBetween(int target, int left, int right)
        {
            if(left == right)
            {
                return target == left && target == right;
            }
            else if(left < right)
            {
                return left <= target && target <= right;
            }
            else
            {
                return right <= target && target <= left;
            }
        }




        /// <summary>
        /// Gives the target's position from left (0) to right (1) as a fraction. It returns -1 when
        /// the bounds are equal, so that callers can skip channels that give no position.
        /// </summary>
        static float CalculateDelta(int target, int left, int right)
        {
            if(left == right)
            {
                return -1;
            }
            else
            {
                return ((float)target - left) / ((float)right - left);
            }
        }


        /// <summary>
        /// Returns the largest argument, keeping the earlier one on ties. With no arguments it
        /// returns the type's default.
        /// </summary>
        public static T Max<T>(params T[] nums) where T : IComparable
        {
            if (nums.Length == 0) return default;

            T max = nums[0];
            for (int i = 1; i < nums.Length; i++)
            {
                max = max.CompareTo(nums[i]) > 0 ? max : nums[i];
            }
            return max;
        }

        /// <summary>
        /// Returns the smallest argument, keeping the earlier one on ties. With no arguments it
        /// returns the type's default.
        /// </summary>
        public static T Min<T>(params T[] nums) where T : IComparable
        {
            if (nums.Length == 0) return default;

            T min = nums[0];
            for (int i = 1; i < nums.Length; i++)
            {
                min = min.CompareTo(nums[i]) < 0 ? min : nums[i];
            }
            return min;
        }





    }
}
