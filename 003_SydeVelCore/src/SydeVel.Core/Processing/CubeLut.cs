/*
 * Parses a text .cube color lookup table into a flat RGBA float lattice. Load reads every line
 * once, collecting keywords and number triplets, then takes one of two paths. A 1D table is
 * expanded into a 33-cube lattice, sampling each channel on its own. A 3D table is checked, copied
 * with alpha 1, and resampled by trilinear interpolation when the file declares an input domain
 * other than 0..1.
 */
namespace SydeVel.Core.Processing;

using System.Globalization;

/// <summary>An Adobe/Iridas .cube LUT, loaded to an RGBA float buffer.</summary>
public sealed class CubeLut
{
     public required string Title { get; init; }
     public required int Size { get; init; }
     /// <summary>
     /// Holds Size³ texels of four floats each, with the red index varying fastest, then green,
     /// then blue.
     /// </summary>
     public required float[] Rgba { get; init; }

     /// <summary>Parse a .cube file.</summary>
     public static CubeLut Load(string path)
     {
          int size = 0; string title = Path.GetFileNameWithoutExtension(path);
          // The default domain is 0..1 per channel; for a 3D table, any other declared value
          // triggers resampling below.
          var domainMin = new float[3]; var domainMax = new float[] { 1, 1, 1 };
          var pts = new List<float>();
          var oneD = (float[]?)null; int oneDSize = 0;
          // Linearly interpolates one channel of the 1D table by mapping x from the declared
          // domain to a fractional index; with 5 entries and domain 0..1, x = 0.3 gives t = 1.2,
          // so entries 1 and 2 are blended with weight 0.2.
          float Sample1D(int ch, float x)
          {
               float t = Math.Clamp((x - domainMin[ch]) / (domainMax[ch] - domainMin[ch]), 0, 1) * (oneDSize - 1);
               int i = (int)Math.Floor(t); int j = Math.Min(i + 1, oneDSize - 1); float f = t - i;
               return oneD![i * 3 + ch] * (1 - f) + oneD[j * 3 + ch] * f;
          }
          foreach (var raw in File.ReadLines(path))
          {
               var line = raw.Trim();
               if (line.Length == 0 || line[0] == '#') { continue; }
               // A null separator array splits on any whitespace, and dropping empty entries
               // removes runs of spaces or tabs.
               var parts = line.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
               switch (parts[0].ToUpperInvariant())
               {
                    case "TITLE": title = line[5..].Trim().Trim('"'); break;
                    case "LUT_3D_SIZE": size = int.Parse(parts[1]); break;
                    case "LUT_1D_SIZE": oneDSize = int.Parse(parts[1]); break;
                    case "LUT_1D_INPUT_RANGE":
                    case "LUT_3D_INPUT_RANGE": for (int i = 0; i < 3; i++) { domainMin[i] = float.Parse(parts[1], CultureInfo.InvariantCulture); domainMax[i] = float.Parse(parts[2], CultureInfo.InvariantCulture); } break;
                    case "DOMAIN_MIN": for (int i = 0; i < 3; i++) { domainMin[i] = float.Parse(parts[i + 1], CultureInfo.InvariantCulture); } break;
                    case "DOMAIN_MAX": for (int i = 0; i < 3; i++) { domainMax[i] = float.Parse(parts[i + 1], CultureInfo.InvariantCulture); } break;
                    default:
                         // Any line with at least three tokens whose first token is a number
                         // counts as a data triplet; unknown keywords fail the TryParse and are
                         // skipped.
                         if (parts.Length >= 3 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float r))
                         {
                              pts.Add(r); pts.Add(float.Parse(parts[1], CultureInfo.InvariantCulture)); pts.Add(float.Parse(parts[2], CultureInfo.InvariantCulture));
                         }
                         break;
               }
          }
          // 1D .cube: convert to an equivalent 3D lattice.
          if (size == 0 && oneDSize > 0)
          {
               // Reached only when no 3D size was declared; the long cast keeps the product from
               // overflowing.
               if ((long)oneDSize * 3 > pts.Count) { throw new InvalidDataException("Invalid .cube file: " + path); }
               oneD = [.. pts];
               size = 33;
               var lut = new float[size * size * size * 4];
               for (int b = 0; b < size; b++)
                    for (int g = 0; g < size; g++)
                         for (int r = 0; r < size; r++)
                         {
                              // Red is the innermost loop, so this offset keeps the red-fastest
                              // order; each axis drives only its own channel.
                              int o = ((b * size + g) * size + r) * 4;
                              lut[o + 0] = Sample1D(0, r / (float)(size - 1));
                              lut[o + 1] = Sample1D(1, g / (float)(size - 1));
                              lut[o + 2] = Sample1D(2, b / (float)(size - 1));
                              lut[o + 3] = 1f;
                         }
               return new CubeLut { Title = title, Size = size, Rgba = lut, SourcePath = path };
          }
          long cells = (long)size * size * size;
          // This check runs before allocating, so cells * 4 fits in an array and the int
          // arithmetic below cannot overflow; triplets beyond cells * 3 are ignored.
          if (size < 2 || pts.Count < cells * 3 || cells * 4 > Array.MaxLength) { throw new InvalidDataException("Invalid .cube file: " + path); }
          var rgba = new float[size * size * size * 4];
          for (int n = 0; n < size * size * size; n++)
          {
               rgba[n * 4 + 0] = pts[n * 3 + 0];
               rgba[n * 4 + 1] = pts[n * 3 + 1];
               rgba[n * 4 + 2] = pts[n * 3 + 2];
               rgba[n * 4 + 3] = 1f;
          }
          // A declared input domain: resample the lattice so that the renderer's 0..1 inputs land where the file puts them.
          if (domainMin.Any(v => v != 0) || domainMax.Any(v => v != 1))
          {
               var lattice = rgba;
               rgba = new float[lattice.Length];
               // Converts lattice node i to a fractional source index: with size 3 and domain
               // 0..2, node 1 sits at 0.5, which is 0.25 of the domain, so it lands at source
               // index 0.5.
               float At(int ch, int i) => Math.Clamp((i / (float)(size - 1) - domainMin[ch]) / (domainMax[ch] - domainMin[ch]), 0, 1) * (size - 1);
               for (int b = 0; b < size; b++)
                    for (int g = 0; g < size; g++)
                         for (int r = 0; r < size; r++)
                         {
                              float x = At(0, r), y = At(1, g), z = At(2, b);
                              // Capping the base corner at size - 2 keeps the +1 neighbour in
                              // bounds; at the top edge this gives x0 = size - 2 with weight 1.
                              int x0 = Math.Min((int)x, size - 2), y0 = Math.Min((int)y, size - 2), z0 = Math.Min((int)z, size - 2);
                              float fx = x - x0, fy = y - y0, fz = z - z0;
                              int o = ((b * size + g) * size + r) * 4;
                              // Alpha is interpolated too, and it stays 1 because every source
                              // texel has alpha 1.
                              for (int c = 0; c < 4; c++)
                              {
                                   float Corner(int dx, int dy, int dz) => lattice[(((z0 + dz) * size + y0 + dy) * size + x0 + dx) * 4 + c];
                                   float c0 = (Corner(0, 0, 0) * (1 - fx) + Corner(1, 0, 0) * fx) * (1 - fy) + (Corner(0, 1, 0) * (1 - fx) + Corner(1, 1, 0) * fx) * fy;
                                   float c1 = (Corner(0, 0, 1) * (1 - fx) + Corner(1, 0, 1) * fx) * (1 - fy) + (Corner(0, 1, 1) * (1 - fx) + Corner(1, 1, 1) * fx) * fy;
                                   rgba[o + c] = c0 * (1 - fz) + c1 * fz;
                              }
                         }
          }
          return new CubeLut { Title = title, Size = size, Rgba = rgba, SourcePath = path };
     }

     public string SourcePath { get; init; } = "";
}
