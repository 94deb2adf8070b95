/*
 * Draws icon sprites at runtime from code, without image assets, and caches each in a static field
 * the first time its property is read. The two weave sprites come from one pass that fills both
 * pixel arrays, so reading either property builds both. The star, trash, heart and dice icons each
 * give Rasterize a fill test and an outline test, and it supersamples them into white fill over
 * the dark OutlineColor. Every texture and sprite is finished by NewTexture and NewSprite, which
 * set the filtering, wrap mode and HideAndDontSave flags.
 */
using System;
using UnityEngine;

namespace ItemFavoriteFramework;

internal static class SpriteFactory
{
    private static Sprite weaveOuter;
    private static Sprite weaveInner;
    private static Sprite star;
    private static Sprite trash;
    private static Sprite heart;
    private static Sprite dice;

    /// <summary>
    /// The null test uses Unity's object equality, so a sprite that has been destroyed also counts
    /// as null and is drawn again on the next read.
    /// </summary>
    internal static Sprite WeaveOuter
    {
        get
        {
            if (weaveOuter == null)
            {
                CreateWeave();
            }
            return weaveOuter;
        }
    }

    /// <summary>
    /// Only weaveInner is tested here, but CreateWeave assigns both weave fields in the same call.
    /// </summary>
    internal static Sprite WeaveInner
    {
        get
        {
            if (weaveInner == null)
            {
                CreateWeave();
            }
            return weaveInner;
        }
    }

    internal static Sprite Star
    {
        get
        {
            if (star == null)
            {
                star = CreateStar();
            }
            return star;
        }
    }

    internal static Sprite Trash
    {
        get
        {
            if (trash == null)
            {
                trash = CreateTrash();
            }
            return trash;
        }
    }

    internal static Sprite Heart
    {
        get
        {
            if (heart == null)
            {
                heart = CreateHeart();
            }
            return heart;
        }
    }

    internal static Sprite Dice
    {
        get
        {
            if (dice == null)
            {
                dice = CreateDice();
            }
            return dice;
        }
    }

    /// <summary>
    /// Two cords running around a rounded-square frame and swinging from side to side of its centre line.
    /// In each half period one cord passes over the other; the lower cord is cut away around the upper one,
    /// so the two layers read as woven together.
    /// </summary>
    private static void CreateWeave()
    {
        const float strokeHalf = 2.9f;
        const float helixAmplitude = 2f * strokeHalf;
        const float arcRadius = helixAmplitude + strokeHalf + 2f;
        const float straightHalf = 54f - arcRadius;
        // One quadrant of the centre line is two half-sides plus a quarter arc, about 86.6 + 16.8
        // = 103.4. The period is half of that, so each quadrant holds exactly two periods and the
        // pattern joins up around the closed loop.
        const float quarterPath = 2f * straightHalf + Mathf.PI * arcRadius / 2f;
        const float period = quarterPath / 2f;
        const float fillRadius = strokeHalf - 1f;
        const float muteHalf = strokeHalf + 0.7f;
        const float resolveStep = 0.25f;
        const int textureSize = 128;

        Color[] outerPixels = new Color[textureSize * textureSize];
        Color[] innerPixels = new Color[textureSize * textureSize];
        // Transparent pixels keep the outline's RGB with zero alpha, so filtering that blends them
        // with drawn pixels does not bring in a light fringe.
        Color clear = new Color(OutlineColor.r, OutlineColor.g, OutlineColor.b, 0f);
        for (int y = 0; y < textureSize; y++)
        {
            for (int x = 0; x < textureSize; x++)
            {
                int index = y * textureSize + x;
                outerPixels[index] = clear;
                innerPixels[index] = clear;

                // Pixel centres measured from the texture centre run from -63.5 to 63.5.
                float px = x + 0.5f - textureSize / 2f;
                float py = y + 0.5f - textureSize / 2f;
                // This is the offset from the nearest point of the inner square, so across is the
                // signed distance from the rounded centre line, positive outward. For example, at
                // px 53.5, py 0: fromCore is 10.2 and across is -0.5.
                float outsideX = px - Mathf.Clamp(px, -straightHalf, straightHalf);
                float outsideY = py - Mathf.Clamp(py, -straightHalf, straightHalf);
                float fromCore = Mathf.Sqrt(outsideX * outsideX + outsideY * outsideY);
                float across = fromCore - arcRadius;
                // fromCore is zero for pixels inside the core square, where Atan2 below would have
                // no direction.
                if (fromCore == 0f || Mathf.Abs(across) > 10f) // well outside the drawn band, all clear
                {
                    continue;
                }

                float angle = Mathf.Atan2(outsideY, outsideX);
                if (angle < 0f)
                {
                    angle += 2f * Mathf.PI;
                }
                // The angle is taken from the nearest core point. Quadrant 0 therefore covers the
                // whole right side and the top-right corner, and each clockwise quarter turn maps
                // the other quadrants onto it. Masking with 3 keeps an angle that rounds to 2π in
                // quadrant 0.
                int quarterTurns = (int)(angle / (0.5f * Mathf.PI)) & 3; // same cords in each of the four quadrants
                float localX = px;
                float localY = py;
                for (int i = 0; i < quarterTurns; i++)
                {
                    float rotated = localX;
                    localX = localY;
                    localY = -rotated;
                }

                // Position along the closed centre line: straight side first, then the rounded corner.
                float position;
                float outerReach;
                // On the straight side, position runs from -straightHalf to straightHalf. In the
                // corner it continues by arc length, ending one quarterPath after its start, so
                // the next quadrant's offset joins it.
                if (localY <= straightHalf)
                {
                    position = localY;
                    outerReach = 1f;
                }
                else
                {
                    // The Max keeps the x argument positive so the angle stays within the corner.
                    position = straightHalf + arcRadius * Mathf.Atan2(localY - straightHalf, Mathf.Max(localX - straightHalf, 1e-6f));
                    // In the corner, a unit of centre-line length spans a longer arc outside and a
                    // shorter one inside. For example, across +3 gives a reach of 13.7/10.7, about
                    // 1.28.
                    outerReach = (arcRadius + across) / arcRadius;
                }
                position += quarterTurns * quarterPath;

                float outerOffset = float.MaxValue;
                float innerOffset = float.MaxValue;
                // The search covers about ±4.4 units of real distance at the pixel in 0.25 steps.
                // For a reach of 1 that is 17 steps each way. The 0.3 floor caps the window for
                // pixels near the corner's centre.
                int searchSteps = (int)(4.4f / Mathf.Max(outerReach, 0.3f) / resolveStep);
                // Each cord's distance is a brute-force minimum over nearby samples of its curve.
                // The inner cord is the mirror of the outer (across + side), so the cords cross
                // wherever CordSide passes zero.
                for (int slide = -searchSteps; slide <= searchSteps; slide++)
                {
                    float side = helixAmplitude * CordSide(position + slide * resolveStep, period, 8f, 2f);
                    float along = slide * resolveStep * outerReach;
                    outerOffset = Mathf.Min(outerOffset, along * along + (across - side) * (across - side));
                    innerOffset = Mathf.Min(innerOffset, along * along + (across + side) * (across + side));
                }
                outerOffset = Mathf.Sqrt(outerOffset);
                innerOffset = Mathf.Sqrt(innerOffset);

                // The +0.5 gives about a one-pixel soft edge: full cover up to an offset of 2.4,
                // none from 3.4.
                float outerCover = Mathf.Clamp01(strokeHalf - outerOffset + 0.5f);
                float innerCover = Mathf.Clamp01(strokeHalf - innerOffset + 0.5f);
                // The cord underneath is cut away around the one on top, alternating every half period.
                if (Mathf.Repeat(position, period) < period / 2f)
                {
                    innerCover *= 1f - Mathf.Clamp01(muteHalf - outerOffset + 0.5f);
                }
                else
                {
                    outerCover *= 1f - Mathf.Clamp01(muteHalf - innerOffset + 0.5f);
                }
                outerPixels[index] = CordPixel(outerOffset, outerCover, fillRadius);
                innerPixels[index] = CordPixel(innerOffset, innerCover, fillRadius);
            }
        }
        weaveOuter = WeaveSprite(textureSize, outerPixels, "IFF_WeaveOuter");
        weaveInner = WeaveSprite(textureSize, innerPixels, "IFF_WeaveInner");
    }

    /// <summary>
    /// Which side of the centre line the cord is on, in [-1, 1]: -1 on the plateau in the middle of each
    /// <paramref name="period"/>, +1 beyond the ramp, and a cosine easing in between.
    /// </summary>
    private static float CordSide(float along, float period, float ramp, float plateau)
    {
        // Worked values with ramp 8 and plateau 2: side is -1 within 2 units of the period's
        // middle and +1 beyond 10. At 6 units it is -cos(π/2) = 0, which is where the cords cross.
        float fromMiddle = Mathf.Abs(Mathf.Repeat(along, period) - period / 2f);
        if (fromMiddle <= plateau)
        {
            return -1f;
        }
        if (fromMiddle >= plateau + ramp)
        {
            return 1f;
        }
        return -Mathf.Cos(Mathf.PI * (fromMiddle - plateau) / ramp);
    }

    /// <summary>A light, slightly shaded rope core inside a dark outline.</summary>
    private static Color CordPixel(float distance, float cover, float fillRadius)
    {
        // The light core has radius fillRadius (1.9), and the remaining width up to the cover edge
        // shows the outline. Shade runs from 1 at the centre down to 0.7 at the core's edge.
        float fill = Mathf.Clamp01(fillRadius - distance + 0.5f);
        float relative = distance / fillRadius;
        float shade = 0.7f + 0.3f * Mathf.Max(0f, 1f - relative * relative);
        Color pixel = Color.Lerp(OutlineColor, new Color(shade, shade, shade, 1f), fill);
        pixel.a = cover;
        return pixel;
    }

    private static Sprite WeaveSprite(int size, Color[] pixels, string name)
    {
        Texture2D texture = NewTexture(size, name, mipmaps: true);
        texture.SetPixels(pixels);
        // Mipmaps are built before the CPU copy is released. After this call the pixels can no
        // longer be read back or changed.
        texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return NewSprite(texture, Vector4.zero, name);
    }

    private static Sprite CreateStar()
    {
        Vector2 center = new Vector2(32f, 31f);
        Vector2[] fill = StarPolygon(center, 27f, 11.5f);
        Vector2[] outline = StarPolygon(center, 31f, 14.5f);
        // The outline star has larger radii than the fill star, so about 3 to 4 pixels of outline
        // ring the white fill. Both polygons return 0 or 1 per sample, and Rasterize's
        // supersampling supplies the antialiasing.
        return Rasterize(64, "IFF_Star", p => Coverage(p, fill), p => Coverage(p, outline));
    }

    private static Sprite CreateTrash()
    {
        Vector2 bottomLeft = new Vector2(16f, 16f);
        Vector2 topRight = new Vector2(48f, 48f);
        Vector2 topLeft = new Vector2(16f, 48f);
        Vector2 bottomRight = new Vector2(48f, 16f);
        Func<Vector2, float, bool> inX = (p, halfWidth) =>
            DistanceToSegment(p, bottomLeft, topRight) <= halfWidth || DistanceToSegment(p, topLeft, bottomRight) <= halfWidth;
        // The X is the union of the two diagonals. A half-width of 5 for the fill and 8 for the
        // outline leaves a 3-pixel outline.
        return Rasterize(64, "IFF_Trash", p => inX(p, 5f) ? 1f : 0f, p => inX(p, 8f) ? 1f : 0f);
    }

    private static Sprite CreateHeart()
    {
        Func<Vector2, float, float> inHeart = (p, scale) =>
        {
            float hx = (p.x - 32f) / scale;
            float hy = (p.y - 32f + 2f) / scale;
            float term = hx * hx + hy * hy - 1f;
            // This is the implicit heart curve (x²+y²−1)³ − x²y³ ≤ 0, with its origin at (32, 30).
            // Scale 24 for the outline against 20 for the fill gives the border.
            return term * term * term - hx * hx * hy * hy * hy <= 0f ? 1f : 0f;
        };
        return Rasterize(64, "IFF_Heart", p => inHeart(p, 20f), p => inHeart(p, 24f));
    }

    private static Sprite CreateDice()
    {
        Vector2[] pips = new Vector2[]
        {
            new Vector2(20f, 44f),
            new Vector2(32f, 32f),
            new Vector2(44f, 20f)
        };
        Func<Vector2, float, bool> inSquare = (p, half) =>
        {
            Vector2 outside = new Vector2(
                Mathf.Max(Mathf.Abs(p.x - 32f) - (half - 8f), 0f),
                Mathf.Max(Mathf.Abs(p.y - 32f) - (half - 8f), 0f));
            // This is a rounded square with corner radius 8. The distance is measured from an
            // inner square of half-size half−8, so the shape reaches half on each axis.
            return outside.magnitude <= 8f;
        };
        Func<Vector2, bool> inPip = p =>
        {
            foreach (Vector2 pip in pips)
            {
                if (Vector2.Distance(p, pip) <= 5f)
                {
                    return true;
                }
            }
            return false;
        };
        // The pips are cut only from the fill. Inside the outline they get fill 0 and so show in
        // the outline colour. The three pips run diagonally on the 3-face, with y increasing
        // upward as in texture rows.
        return Rasterize(64, "IFF_Dice", p => inSquare(p, 24f) && !inPip(p) ? 1f : 0f, p => inSquare(p, 28f) ? 1f : 0f);
    }

    /// <summary>
    /// Renders a fill shape and its outline shape with 4×4 samples per pixel: white fill over the dark outline.
    /// </summary>
    private static Sprite Rasterize(int size, string name, Func<Vector2, float> fillAt, Func<Vector2, float> outlineAt)
    {
        Texture2D texture = NewTexture(size, name);
        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float fill = 0f;
                float outline = 0f;
                const int samples = 4;
                for (int sy = 0; sy < samples; sy++)
                {
                    for (int sx = 0; sx < samples; sx++)
                    {
                        Vector2 point = new Vector2(x + (sx + 0.5f) / samples, y + (sy + 0.5f) / samples);
                        fill += fillAt(point);
                        outline += outlineAt(point);
                    }
                }
                fill /= samples * samples;
                outline /= samples * samples;
                // Dividing fill by outline colours the covered area alone; alpha comes from the
                // outline coverage. For example, an edge pixel with outline 0.5 and fill 0 is dark
                // at half alpha.
                Color pixel = Color.Lerp(OutlineColor, Color.white, outline > 0f ? fill / outline : 0f);
                pixel.a = outline;
                // The rows are stored bottom-up, y * size + x, which is the order SetPixels
                // expects.
                pixels[y * size + x] = pixel;
            }
        }
        texture.SetPixels(pixels);
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        return NewSprite(texture, Vector4.zero, name);
    }

    /// <summary>Ten alternating tips and inner points, starting at the top.</summary>
    private static Vector2[] StarPolygon(Vector2 center, float outerRadius, float innerRadius)
    {
        Vector2[] points = new Vector2[10];
        for (int i = 0; i < points.Length; i++)
        {
            // The points start straight up (y up) and step by 36°, with even indices at the tips.
            float angle = Mathf.PI / 2f + i * Mathf.PI / 5f;
            float radius = i % 2 == 0 ? outerRadius : innerRadius;
            points[i] = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
        }
        return points;
    }

    /// <summary>Even-odd point-in-polygon test.</summary>
    private static float Coverage(Vector2 p, Vector2[] polygon)
    {
        bool inside = false;
        // j = i++ pairs each vertex with the previous one, wrapping the last to the first. The
        // y-straddle test runs first, so the division is reached only when the edge's endpoints
        // differ in y.
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            if (polygon[i].y > p.y != polygon[j].y > p.y
                && p.x < (polygon[j].x - polygon[i].x) * (p.y - polygon[i].y) / (polygon[j].y - polygon[i].y) + polygon[i].x)
            {
                inside = !inside;
            }
        }
        return inside ? 1f : 0f;
    }

    /// <summary>Distance from <paramref name="p" /> to the segment between <paramref name="a" /> and <paramref name="b" />.</summary>
    private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 delta = b - a;
        // The projection is clamped to [0, 1], so points beyond either end measure to that
        // endpoint.
        float toProjection = Mathf.Clamp01(Vector2.Dot(p - a, delta) / delta.sqrMagnitude);
        return Vector2.Distance(p, a + delta * toProjection);
    }

    private static Texture2D NewTexture(int size, string name, bool mipmaps = false)
    {
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, mipmaps);
        texture.name = name;
        // Trilinear filtering blends between mip levels; without mipmaps, bilinear is used.
        texture.filterMode = mipmaps ? FilterMode.Trilinear : FilterMode.Bilinear;
        // Clamp stops bilinear sampling at an edge from pulling in pixels from the opposite edge.
        texture.wrapMode = TextureWrapMode.Clamp;
        // HideAndDontSave keeps the texture out of the hierarchy and scene saving, and away from
        // unused-asset unloading.
        texture.hideFlags = HideFlags.HideAndDontSave;
        return texture;
    }

    private static Sprite NewSprite(Texture2D texture, Vector4 sliceBorder, string name)
    {
        // The pivot is the centre at 100 pixels per unit, with a FullRect mesh and no extrusion.
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, sliceBorder);
        sprite.name = name;
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    private static readonly Color OutlineColor = new Color(0.08f, 0.06f, 0.03f, 1f);
}
