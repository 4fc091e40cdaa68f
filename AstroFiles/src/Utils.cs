using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace AstroFiles
{
    /// <summary>
    /// Static helpers for 16-bit frames stored as interleaved triples, three ushorts per pixel, so
    /// sample c of pixel (x, y) sits at x * 3 + c + y * width * 3.
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// The private constructor keeps this holder of static helpers from being instantiated.
        /// </summary>
        private Utils()
        {
        }

        /// <summary>
        /// Estimates the star point based on intensity threshold from a given point
        /// </summary>
        /// <param name="pixels">Pixel data set</param>
        /// <param name="tmpRect">Estimated surounding area</param>
        /// <param name="trigger">Intensity trigger</param>
        /// <param name="width">Image width</param>
        /// <param name="height">Image heigth</param>
        /// <returns></returns>
        public static Star findStar(ushort[] pixels, Rectangle tmpRect, int trigger, int width, int height)
        {
            // Any failure, such as an index outside the array, is logged and turns into a null
            // result, which findStars skips.
            try
            {
                // The search box is clipped to the image first so a star near the border gets a
                // partial box instead of indices outside the frame.
                int startX = Math.Max(0, tmpRect.Left);
                int startY = Math.Max(0, tmpRect.Top);
                int lastX = Math.Min(width - 1, tmpRect.Right);
                int lastY = Math.Min(height - 1, tmpRect.Bottom);
                bool starFound = false;
                // The first pass walks backwards from the bottom-right. The first sample over the
                // trigger becomes the far corner, and the search then stops.
                for (int h = lastY; h > startY && !starFound; h--)
                {
                    // Loop counters here step over raw samples, not pixels, so any channel can
                    // trigger a hit. Dividing by 3 turns the sample index back into a pixel
                    // column.
                    for (int w = lastX * 3; w > startX * 3 && !starFound; w--)
                    {
                        if (pixels[w + h * width * 3] > trigger)
                        {
                            lastX = w / 3;
                            lastY = h;
                            starFound = true;
                        }
                    }
                }

                // The second pass walks forwards from the top-left, bounded by the corner found
                // above, to find the near corner.
                starFound = false;
                for (int h = startY; h < lastY && !starFound; h++)
                {
                    for (int w = startX * 3; w < lastX * 3 && !starFound; w++)
                    {
                        if (pixels[w + h * width * 3] > trigger)
                        {
                            startX = w / 3;
                            startY = h;
                            starFound = true;
                        }
                    }
                }

                // The centre is the midpoint of the two corners and the radius is half the smaller
                // extent. For corners (10, 5) and (20, 11) this gives centre (15, 8) and radius 3.
                return new Star(new Point(startX + ((lastX - startX) / 2), startY + ((lastY - startY) / 2)),
                    Math.Min(lastX - startX, lastY - startY) / 2);
            }
            catch (Exception error)
            {
                Console.WriteLine("Error finding star: " + error.Message);
            }

            return null;
        }

        /// <summary>
        /// Compares 2 triangles
        /// </summary>
        /// <param name="triangle1">Reference</param>
        /// <param name="triangle2">Comparison Subject</param>
        /// <param name="decimalprecision">Decimal precision on the comparison</param>
        /// <returns></returns>
        private static bool compareTriangles(Triangle triangle1, Triangle triangle2, int decimalprecision)
        {
            // Sides are equal only when they match after rounding to decimalprecision places. With
            // 2 places, 3.141 and 3.138 both round to 3.14 and count as equal.
            return
                Math.Round(triangle1.Side1, decimalprecision) == Math.Round(triangle2.Side1, decimalprecision) &&
                Math.Round(triangle1.Side2, decimalprecision) == Math.Round(triangle2.Side2, decimalprecision) &&
                Math.Round(triangle1.Side3, decimalprecision) == Math.Round(triangle2.Side3, decimalprecision);
        }

        /// <summary>
        /// Calculates a triangle for each star in stars
        /// </summary>
        /// <param name="stars">A set of stars</param>
        /// <returns>An array of triangles for each star</returns>
        public static Collection<Collection<Triangle>> getTriangles(Collection<Star> stars)
        {
            // There is one list per star, in the same order as stars. Each list holds triangles
            // that use that star together with two stars of equal or higher index.
            Collection<Collection<Triangle>> result = new Collection<Collection<Triangle>>();
            for (int x = 0; x < stars.Count; x++)
            {
                Collection<Triangle> list = new Collection<Triangle>();
                // The inner loops start at x, so the last two stars always get empty lists.
                for (int y = x; y < stars.Count; y++)
                {
                    if (x != y)
                        for (int z = x; z < stars.Count; z++)
                        {
                            if (x != z && y != z)
                            {
                                Triangle triangle = new Triangle(stars[x], stars[y], stars[z]);
                                // Duplicates are dropped according to the equality that Triangle
                                // defines.
                                if (!list.Contains(triangle))
                                    list.Add(triangle);
                            }
                        }
                }
                result.Add(list);
            }
            return result;
        }

        /// <summary>
        /// Calculates a distance between each star to the closest one
        /// </summary>
        /// <param name="stars">A set of stars</param>
        /// <returns>A double array with the normalized distance for each star</returns>
        private static Collection<Collection<double>> getStarDistances(Collection<Star> stars)
        {
            Collection<Collection<double>> result = new Collection<Collection<double>>();
            for (int x = 0; x < stars.Count; x++)
            {
                double[] dists = { };
                Collection<double> list = new Collection<double>();
                for (int y = x; y < stars.Count; y++)
                {
                    if (x != y)
                    {
                        double deltaX = Math.Abs(stars[x].Center.X - stars[y].Center.X);
                        double deltaY = Math.Abs(stars[x].Center.Y - stars[y].Center.Y);
                        double distance = Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
                        Array.Resize(ref dists, dists.Length + 1);
                        dists[dists.Length - 1] = distance;
                    }
                }
                Array.Sort(dists);
                for (int i = 0; i < dists.Length; i++)
                {
                    list.Add(dists[i] / dists[0]);
                }
                // The first sorted entry, the nearest neighbour, is dropped from the list.
                if (list.Count > 0)
                    list.RemoveAt(0);

                result.Add(list);
            }
            return result;
        }

        /// <summary>
        /// Find a star match on 2 lists of stars. 
        /// </summary>
        /// <param name="stars1">List of stars to match</param>
        /// <param name="stars2">List of stars to compare to</param>
        /// <param name="decimalprecision">Matching precision</param>
        /// <returns>Array of stars from the first list which has a match on the second list</returns>
        public static Collection<Star> findMatches(Collection<Star> stars1, Collection<Star> stars2, int decimalprecision)
        {
            Collection<Star> result = new Collection<Star>();
            try
            {
                Collection<Collection<Triangle>> trl1 = getTriangles(stars1);
                Collection<Collection<Triangle>> trl2 = getTriangles(stars2);
                // A star from stars1 is reported once any of its triangles matches any triangle
                // from stars2 within the rounding precision.
                for (int x1 = 0; x1 < trl1.Count; x1++)
                    for (int x2 = 0; x2 < trl2.Count; x2++)
                        for (int y1 = 0; y1 < trl1[x1].Count; y1++)
                            for (int y2 = 0; y2 < trl2[x2].Count; y2++)
                                if (compareTriangles(trl1[x1][y1], trl2[x2][y2], decimalprecision))
                                    if (!result.Contains(trl1[x1][y1].RefStar))
                                        result.Add(trl1[x1][y1].RefStar);
                Console.WriteLine("found " + result.Count + " matches");
            }
            catch (Exception error)
            {
                Console.WriteLine("error finding matches: " + error.Message);
            }
            return result;
        }

        /// <summary>
        /// Retrieves the two stars which are farthest from each other.
        /// </summary>
        /// <param name="stars">Set of found stars</param>
        /// <returns>The pair of stars with the greatest distance between each other</returns>
        public static Star[] getFarestStars(Collection<Star> stars)
        {
            Double distance = 0;
            Star[] result = new Star[2];

            // Fewer than two stars gives an empty array rather than a pair.
            if (stars.Count < 2)
                return new Star[0];

            try
            {
                for (int x = 0; x < stars.Count; x++)
                    for (int y = x; y < stars.Count; y++)
                        if (x != y)
                            if (stars[x].Center != new Point(0, 0) && stars[y].Center != new Point(0, 0))
                            {
                                int sx = stars[x].Center.X - stars[y].Center.X;
                                int sy = stars[x].Center.Y - stars[y].Center.Y;
                                double dX = Math.Sqrt((sx * sx) + (sy * sy));
                                // Only a strictly greater distance replaces the pair, so on a tie
                                // the first pair found is kept.
                                if (dX > distance)
                                {
                                    distance = dX;
                                    result[0] = stars[x];
                                    result[1] = stars[y];
                                }
                            }

                Console.WriteLine("farest stars: X1:" + result[0].Center.X +
                    " Y1:" + result[0].Center.Y +
                    " X2:" + result[1].Center.X +
                    " Y2:" + result[1].Center.Y +
                    " distance: " + distance);
            }
            catch (Exception error)
            {
                Console.WriteLine("error getting farest stars: " + error.Message);
            }

            return result;
        }

        /// <summary>
        /// Searches the image for stars brighter than the given intensity
        /// </summary>
        /// <param name="pixels">Pixel data set</param>
        /// <param name="rects">Estimated surounding area of a star</param>
        /// <param name="intensity">Intensity trigger</param>
        /// <param name="width">Image width</param>
        /// <param name="height">Image heigth</param>
        /// <returns>The stars found</returns>
        public static Collection<Star> findStars(ushort[] pixels, Rectangle rects, int intensity, int width, int height)
        {
            Collection<Star> result = new Collection<Star>();
            Console.WriteLine("Starting searching stars.");
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width * 3; x += 3)
                {
                    // Each channel is divided by 3 before adding, which keeps the sum inside the
                    // ushort range. For example, 300, 300 and 300 give 300.
                    if (pixels[x + 0 + y * width * 3] / 3 + pixels[x + 1 + y * width * 3] / 3 + pixels[x + 2 + y * width * 3] / 3 > intensity)
                    {
                        int starX = x / 3;
                        bool discard = false;
                        // The box centred on the bright pixel has the size of rects and is passed
                        // to findStar to pin down the star's extent.
                        Star star = findStar(pixels, new Rectangle(starX - rects.Width / 2, y - rects.Height / 2, rects.Width, rects.Height), intensity, width, height);
                        if (star != null)
                        {
                            // Stars with a radius under a tenth of the box width are dropped. A
                            // 40-pixel box needs a radius of at least 4.
                            discard = star.Radius < rects.Width / 10;
                            foreach (Star found in result)
                            {
                                // A star is also dropped if its centre falls inside the square
                                // around a star already found. This stops one star being added
                                // again for every bright pixel it covers.
                                discard |= found.Center.X - found.Radius < star.Center.X &&
                                    found.Center.X + found.Radius > star.Center.X &&
                                    found.Center.Y - found.Radius < star.Center.Y &&
                                    found.Center.Y + found.Radius > star.Center.Y;
                            }
                            if (!discard)
                                result.Add(star);
                        }
                    }
                }
            }
            Console.WriteLine("found " + result.Count + " stars.");
            return result;
        }

        /// <summary>
        /// Calculates the rotation angle between 2 stars
        /// </summary>
        /// <param name="reference1">First reference star</param>
        /// <param name="rotated1">First rotated star</param>
        /// <param name="reference2">Second reference star</param>
        /// <param name="rotated2">Second rotated star</param>
        /// <returns></returns>
        public static DoubleSize Tilt(Point reference1, Point reference2, Point rotated1, Point rotated2)
        {
            // The offset from the first point to the second is taken in each image, and the two
            // offsets are compared by tilt.
            return tilt(new DoubleSize(reference2.X - reference1.X, reference2.Y - reference1.Y),
                        new DoubleSize(rotated2.X - rotated1.X, rotated2.Y - rotated1.Y));
        }

        /// <summary>
        /// Calculates the angle between the vectors of 2 pairs of stars
        /// </summary>
        /// <param name="reference1">First reference star</param>
        /// <param name="reference2">Second reference star</param>
        /// <param name="rotated1">First rotated star</param>
        /// <param name="rotated2">Second rotated star</param>
        /// <returns>The angle mesured in RAD</returns>
        public static double getAngle(Point reference1, Point reference2, Point rotated1, Point rotated2)
        {
            // The angle is taken from the first point to the second in each image, measured from
            // reference to rotated.
            return getAngle(new DoubleSize(reference2.X - reference1.X, reference2.Y - reference1.Y),
                        new DoubleSize(rotated2.X - rotated1.X, rotated2.Y - rotated1.Y));
        }

        /// <summary>
        /// Calculates the angle between 2 sizes and returns
        /// </summary>
        /// <param name="size1">Reference size</param>
        /// <param name="size2">Angle size to compare</param>
        /// <returns>A size which represents the new angle</returns>
        private static DoubleSize tilt(DoubleSize size1, DoubleSize size2)
        {
            // A zero-length vector has no direction, so (0, 0) is returned in that case.
            DoubleSize res = new DoubleSize(0, 0);

            //We calculate angle of vector 1 related to X axis
            double r1 = Math.Sqrt((size1.Width * size1.Width) + (size1.Height * size1.Height));
            if (r1 == 0)
                return res;
            // Acos gives only 0..π, so vectors pointing in negative Y are mirrored to give a full
            // 0..2π angle.
            double d1 = Math.Acos(size1.Width / r1);
            if (size1.Height < 0)
                d1 = Math.PI * 2 - d1;

            //We calculate angle of vector 2 related to X axis
            double r2 = Math.Sqrt((size2.Width * size2.Width) + (size2.Height * size2.Height));
            if (r2 == 0)
                return res;
            double d2 = Math.Acos(size2.Width / r2);
            if (size2.Height < 0)
                d2 = Math.PI * 2 - d2;

            //We calculate the angle between the 2 vectors
            d2 -= d1;
            // The difference is normalised into 0..2π.
            if (d2 < 0)
                d2 += Math.PI * 2;

            //We retrieve the resulting size based on the great radio of the 2 vectors
            //with the calculated angle
            double cos = Math.Cos(d2);
            double sen = Math.Sin(d2);
            //With the new angle we calculate the great radio projection.
            res = new DoubleSize((int)(cos * r2), (int)(sen * r2));
            return res;
        }

        /// <summary>
        /// Calculates the angle between 2 vectors
        /// </summary>
        /// <param name="reference">Reference size</param>
        /// <param name="rotated">Angle size to compare</param>
        /// <returns>The angle mesured in RAD</returns>
        public static double getAngle(DoubleSize reference, DoubleSize rotated)
        {
             //We calculate angle of vector 1 related to X axis
            double r1 = Math.Sqrt((reference.Width * reference.Width) + (reference.Height * reference.Height));
            // A zero-length vector returns 0, which is the same value as no rotation.
            if (r1 == 0)
                return r1;
            double d1 = Math.Acos(reference.Width / r1);
            if (reference.Height < 0)
                d1 = Math.PI * 2 - d1;

            //We calculate angle of vector 2 related to X axis
            double r2 = Math.Sqrt((rotated.Width * rotated.Width) + (rotated.Height * rotated.Height));
            if (r2 == 0)
                return r2;
            double d2 = Math.Acos(rotated.Width / r2);
            if (rotated.Height < 0)
                d2 = Math.PI * 2 - d2;

            //We calculate the angle between the 2 vectors
            d2 -= d1;
            if (d2 < 0)
                d2 += Math.PI * 2;

            return d2;
        }

        /// <summary>
        /// Calculates the relation between 2 pair of stars
        /// </summary>
        /// <param name="firstStar">First star from the reference image</param>
        /// <param name="secondStar">Second star from the reference image</param>
        /// <param name="referenceFirstStar">First star from the image to transform</param>
        /// <param name="referenceSecondStar">Second star from the image to transform</param>
        /// <returns>The factor to multiply one of the images to increase the similarity with the other</returns>
        public static double ScaleFactor(Point firstStar, Point secondStar, Point referenceFirstStar, Point referenceSecondStar)
        {
            double w = referenceSecondStar.X - referenceFirstStar.X;
            double h = referenceSecondStar.Y - referenceFirstStar.Y;

            double w_ = secondStar.X - firstStar.X;
            double h_ = secondStar.Y - firstStar.Y;

            // This is the star separation in the reference image divided by the separation in the
            // image to transform. A separation of 50 against 25 gives 2. Identical reference
            // points make the divisor zero, so the result is infinity or NaN under double rules.
            return Math.Abs(Math.Sqrt((w_ * w_) + (h_ * h_)) / Math.Sqrt((w * w) + (h * h)));
        }

        /// <summary>
        /// Rotates an image using an angle from a set of stars from reference image.
        /// </summary>
        /// <param name="pixels">Pixel values to rotate</param>
        /// <param name="firstStar">First star from the image to rotate</param>
        /// <param name="secondStar">Second star from the image to rotate</param>
        /// <param name="referenceFirstStar">First star from the reference image</param>
        /// <param name="referenceSecondStar">Second star from the reference image</param>
        /// <param name="width">Image width</param>
        /// <param name="height">Image heigth</param>
        /// <returns>A rotated image</returns>
        public static unsafe ushort[] Rotate(ushort[] pixels, Point firstStar, Point secondStar,
            Point referenceFirstStar, Point referenceSecondStar, int width, int height, double factor = 1)
        {
            // The angle between the two star pairs is encoded as a vector once and reused to
            // rotate every pixel.
            DoubleSize angle = tilt(new DoubleSize(secondStar.X - firstStar.X, secondStar.Y - firstStar.Y),
                                    new DoubleSize(referenceSecondStar.X - referenceFirstStar.X, referenceSecondStar.Y - referenceFirstStar.Y));

            // Output pixels with no source inside the frame stay zero.
            ushort[] result = new ushort[width * 3 * height];
            try
            {
                fixed (ushort* pinnedPixels = pixels, pinnedResult = result)
                {
                    ushort* fPixelsImage = pinnedPixels;
                    ushort* ret = pinnedResult;
                    // The mapping runs backwards: each output pixel looks up its source pixel.
                    // Every iteration writes only its own output pixel, so the parallel writes
                    // never overlap.
                    Parallel.For(0, width * height, i =>
                    {
                        int x = i % width;
                        int y = i / width;
                        // The output pixel's offset from the reference star is turned by the angle
                        // and moved onto the star in the image to rotate, where its source lies.
                        DoubleSize newPoint = tilt(angle, new DoubleSize((x - referenceFirstStar.X), (y - referenceFirstStar.Y)));
                        int x2 = (int)(newPoint.Width + firstStar.X);
                        int y2 = (int)(newPoint.Height + firstStar.Y);

                        if (x2 >= 0 && x2 < width && y2 >= 0 && y2 < height)
                        {
                            *(ret + (x * 3 + 0) + ((y) * width * 3)) = *(fPixelsImage + (x2 * 3 + 0) + ((y2) * width * 3));
                            *(ret + (x * 3 + 1) + ((y) * width * 3)) = *(fPixelsImage + (x2 * 3 + 1) + ((y2) * width * 3));
                            *(ret + (x * 3 + 2) + ((y) * width * 3)) = *(fPixelsImage + (x2 * 3 + 2) + ((y2) * width * 3));
                        }
                    });
                }
            }
            catch (Exception error)
            {
                Console.WriteLine(error.Message + Environment.NewLine + error.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// Magnifies an image by a given factor
        /// </summary>
        /// <param name="pixels">Pixel values to consider</param>
        /// <param name="width">Image Width</param>
        /// <param name="height">Image Heigth</param>
        /// <param name="factor">Magnify Factor</param>
        /// <returns>A magnified image</returns>
        public static unsafe ushort[] Scale(ushort[] pixels, int width, int height, double factor)
        {
            // Output pixels whose source falls outside the frame stay zero.
            ushort[] result = new ushort[width * 3 * height];
            try
            {
                fixed (ushort* pinnedPixels = pixels, pinnedResult = result)
                {
                    ushort* fPixelsImage = pinnedPixels;
                    ushort* ret = pinnedResult;
                    Parallel.For(0, width * height, i =>
                    { 
                        int y = i / width;
                        int x = i % width;
                        // Each output pixel reads from (x * factor, y * factor), truncated. With
                        // factor 2, output x = 10 reads source x = 20, so the image shrinks toward
                        // the top-left corner, undoing a frame that is magnified by that factor.
                        int y2 = (int)(y * factor);
                        int x2 = (int)(x * factor);
                        if (x2 >= 0 && x2 < width && y2 >= 0 && y2 < height)
                        {
                            *(ret + (x * 3 + 0) + ((y) * width * 3)) = *(fPixelsImage + (x2 * 3 + 0) + ((y2) * width * 3));
                            *(ret + (x * 3 + 1) + ((y) * width * 3)) = *(fPixelsImage + (x2 * 3 + 1) + ((y2) * width * 3));
                            *(ret + (x * 3 + 2) + ((y) * width * 3)) = *(fPixelsImage + (x2 * 3 + 2) + ((y2) * width * 3));
                        }
                    });
                }
            }
            catch (Exception error)
            {
                Console.WriteLine(error.Message + Environment.NewLine + error.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// Translates all pixels from the image to the new location
        /// </summary>
        /// <param name="pixels">Pixel values to consider</param>
        /// <param name="width">Image Width</param>
        /// <param name="height">Image Heigth</param>
        /// <param name="factor">Traslation factor</param>
        /// <returns>A translated image</returns>
        public static unsafe ushort[] Traslate(ushort[] pixels, int width, int height, Size factor)
        {
            // Pixels that the shift uncovers stay zero.
            ushort[] result = new ushort[width * 3 * height];
            try
            {
                fixed (ushort* pinnedPixels = pixels, pinnedResult = result)
                {
                    ushort* fPixelsImage = pinnedPixels;
                    ushort* ret = pinnedResult;
                    Parallel.For(0, width * height, i =>
                    {
                        int y = i / width;
                        int x = i % width;
                        // Reading from (x - dx, y - dy) moves the image content by +dx, +dy. A
                        // shift of (5, 0) puts source column 0 at output column 5.
                        int y2 = y - factor.Height;
                        int x2 = x - factor.Width;
                        if (x2 >= 0 && x2 < width && y2 >= 0 && y2 < height)
                        {
                            *(ret + (x * 3 + 0) + ((y) * width * 3)) = *(fPixelsImage + (x2 * 3 + 0) + ((y2) * width * 3));
                            *(ret + (x * 3 + 1) + ((y) * width * 3)) = *(fPixelsImage + (x2 * 3 + 1) + ((y2) * width * 3));
                            *(ret + (x * 3 + 2) + ((y) * width * 3)) = *(fPixelsImage + (x2 * 3 + 2) + ((y2) * width * 3));
                        }
                    });
                }
            }
            catch (Exception error)
            {
                Console.WriteLine(error.Message + Environment.NewLine + error.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// DeBayers an image, provided the kind of Bayer used.
        /// </summary>
        /// <param name="pixels">Pixel values to consider</param>
        /// <param name="Bayer">Type of Bayer</param>
        /// <param name="width">Image Width</param>
        /// <param name="height">Image Heigth</param>
        /// <returns>DeBayered image</returns>
        public static unsafe ushort[] DeBayer(ushort[] pixels, BayerType Bayer, int width, int height)
        {
            try
            {
                int oR;
                int oB;
                // oR and oB are the row and column offsets of the pattern's first colour. Bayer
                // types not listed return the input array unchanged.
                switch (Bayer)
                {
                    case BayerType.BGGR:
                    case BayerType.CYYM:
                        oR = 1;
                        oB = 1;
                        break;
                    case BayerType.GRBG:
                    case BayerType.YMCY:
                        oR = 1;
                        oB = 0;
                        break;
                    case BayerType.GBRG:
                    case BayerType.YCMY:
                        oR = 0;
                        oB = 1;
                        break;
                    case BayerType.RGGB:
                    case BayerType.MYYC:
                        oR = 0;
                        oB = 0;
                        break;
                    default:
                        return pixels;
                }

                // This is the parity of x + y that marks green sites. For RGGB it is 1, so (1, 0)
                // and (0, 1) are green.
                int ReferenceColor = 1 - ((oR + oB) % 2);

                // Results go to a copy, so every neighbour read below sees the original raw
                // values. Only sample 0 of each input pixel is read as the raw sensor value.
                ushort[] ret = (ushort[])pixels.Clone();

                fixed (ushort* pinnedRet = ret, pinnedPixels = pixels)
                {
                    ushort* pc = pinnedRet;
                    ushort* p = pinnedPixels;
                    // Each (x, y) pair writes only its own three output samples, so the nested
                    // parallel loops never collide.
                    Parallel.For(0, width, x =>
                     {
                         Parallel.For(0, height, y =>
                         {
                             double R, V, B, G;
                             // Rows and columns at the edges have fewer neighbours. In those cases
                             // the missing neighbours are left out of the averages, or the single
                             // neighbour on the inside is copied.
                             if (y == 0)
                             {
                                 V = p[(x * 3 + y * width * 3) + (width * 3)];
                                 if (x == 0)
                                 {
                                     R = p[x * 3 + 3 + y * width * 3];
                                     G = ((double)p[x * 3 + 3 + y * width * 3] + (double)p[x * 3 + y * width * 3 + width * 3]) / 2;
                                     B = p[x * 3 + 3 + y * width * 3 + width * 3];
                                 }
                                 else if (x < width - 1)
                                 {
                                     R = ((double)p[x * 3 - 3 + y * width * 3] + (double)p[x * 3 + 3 + y * width * 3]) / 2;
                                     G = ((double)p[x * 3 - 3 + y * width * 3] + (double)p[x * 3 + 3 + y * width * 3] + p[x * 3 + y * width * 3 + width * 3]) / 3;
                                     B = ((double)p[x * 3 - 3 + y * width * 3 + width * 3] + (double)p[x * 3 + 3 + y * width * 3 + width * 3]) / 2;
                                 }
                                 else
                                 {
                                     R = p[x * 3 - 3 + y * width * 3];
                                     G = ((double)p[x * 3 - 3 + y * width * 3] + (double)p[x * 3 + y * width * 3 + width * 3]) / 2;
                                     B = p[x * 3 - 3 + y * width * 3 + width * 3];
                                 }
                             }
                             else if (y < height - 1)
                             {
                                 V = ((double)p[x * 3 + y * width * 3 - width * 3] + (double)p[x * 3 + y * width * 3 + width * 3]) / 2;
                                 if (x == 0)
                                 {
                                     R = p[x * 3 + 3 + y * width * 3];
                                     G = ((double)p[x * 3 + 3 + y * width * 3] + (double)p[x * 3 + y * width * 3 - width * 3] + p[x * 3 + y * width * 3 + width * 3]) / 3;
                                     B = ((double)p[x * 3 + 3 + y * width * 3 - width * 3] + (double)p[x * 3 + 3 + y * width * 3 + width * 3]) / 2;
                                 }
                                 else if (x < width - 1)
                                 {
                                     // On interior pixels, R averages the left and right
                                     // neighbours, V averages the neighbours above and below, and
                                     // B averages the four diagonal neighbours.
                                     R = ((double)p[x * 3 - 3 + y * width * 3] + (double)p[x * 3 + 3 + y * width * 3]) / 2;
                                     G = (R + V) / 2;
                                     B = ((double)p[x * 3 - 3 + y * width * 3 - width * 3] + (double)p[x * 3 + 3 + y * width * 3 - width * 3] + p[x * 3 - 3 + y * width * 3 + width * 3] + p[x * 3 + 3 + y * width * 3 + width * 3]) / 4;
                                 }
                                 else
                                 {
                                     R = p[x * 3 - 3 + y * width * 3];
                                     G = ((double)p[x * 3 - 3 + y * width * 3] + (double)p[x * 3 + y * width * 3 - width * 3] + p[x * 3 + y * width * 3 + width * 3]) / 3;
                                     B = ((double)p[x * 3 - 3 + y * width * 3 - width * 3] + (double)p[x * 3 - 3 + y * width * 3 + width * 3]) / 2;
                                 }
                             }
                             else
                             {
                                 V = p[x * 3 + y * width * 3 - width * 3];
                                 if (x == 0)
                                 {
                                     R = p[x * 3 + 3 + y * width * 3];
                                     G = ((double)p[x * 3 + 3 + y * width * 3] + (double)p[x * 3 + y * width * 3 - width * 3]) / 2;
                                     B = p[x * 3 + 3 + y * width * 3 - width * 3];
                                 }
                                 else if (x < width - 1)
                                 {
                                     R = ((double)p[x * 3 - 3 + y * width * 3] + (double)p[x * 3 + 3 + y * width * 3]) / 2;
                                     G = ((double)p[x * 3 - 3 + y * width * 3] + (double)p[x * 3 + 3 + y * width * 3] + p[x * 3 + y * width * 3 - width * 3]) / 3;
                                     B = ((double)p[x * 3 - 3 + y * width * 3 - width * 3] + (double)p[x * 3 + 3 + y * width * 3 - width * 3]) / 2;
                                 }
                                 else
                                 {
                                     R = p[x * 3 - 3 + y * width * 3];
                                     G = ((double)p[x * 3 - 3 + y * width * 3] + (double)p[x * 3 + y * width * 3 - width * 3]) / 2;
                                     B = p[x * 3 - 3 + y * width * 3 - width * 3];
                                 }
                             }

                             // On a green site, the raw value goes to the middle channel. The
                             // horizontal and vertical averages fill the other two channels, and
                             // the row parity decides which average goes to which channel.
                             if (((x + y) & 1) == ReferenceColor)
                             {
                                 pc[x * 3 + 1 + y * width * 3] = p[x * 3 + y * width * 3];
                                 if ((y & 1) == oB)
                                 {
                                     pc[x * 3 + 2 + y * width * 3] = (ushort)R;
                                     pc[x * 3 + 0 + y * width * 3] = (ushort)V;
                                 }
                                 else
                                 {
                                     pc[x * 3 + 2 + y * width * 3] = (ushort)V;
                                     pc[x * 3 + 0 + y * width * 3] = (ushort)R;
                                 }
                             }
                             else
                             {
                                 // On a non-green site, the raw value stays in its own colour
                                 // channel. Green comes from the neighbour average, and the
                                 // diagonal average supplies the opposite colour.
                                 pc[x * 3 + 1 + y * width * 3] = (ushort)G;
                                 if ((y & 1) == oB)
                                 {
                                     pc[x * 3 + 2 + y * width * 3] = p[x * 3 + y * width * 3];
                                     pc[x * 3 + 0 + y * width * 3] = (ushort)B;
                                 }
                                 else
                                 {
                                     pc[x * 3 + 2 + y * width * 3] = (ushort)B;
                                     pc[x * 3 + 0 + y * width * 3] = p[x * 3 + y * width * 3];
                                 }
                             }
                         });
                     });
                }
                return ret;
            }
            catch (Exception error)
            {
                Console.WriteLine(error.Message + Environment.NewLine + error.StackTrace);
            }
            // This is reached only after an exception, and it returns the untouched input.
            return pixels;
        }

        /// <summary>
        /// Stretches histogram of an image.
        /// </summary>
        /// <param name="pixels">Pixel values to consider</param>
        /// <returns>An image with stretched histogram</returns>
        public static unsafe ushort[] StretchHisto(ushort[] pixels)
        {
            // The input array is changed in place, and that same array is returned.
            try
            {
                //Stretch the Histogram
                ushort min = pixels.Min();
                ushort max = pixels.Max();
                max -= min;
                // A flat image, where max equals min, is left untouched, which avoids dividing by
                // zero.
                if (max > 0)
                {
                    fixed (ushort* pinnedPixels = pixels)
                    {
                        ushort* p = pinnedPixels;
                        Parallel.For(0, pixels.Length, i =>
                        {
                            *(p + i) -= min;
                            // Values are mapped so that min becomes 0 and max becomes 65535. With
                            // min 1000 and max 3000, a value of 2000 becomes 1000 * 65535 / 2000 =
                            // 32767. The product is at most 65535 * 65535 = 4,294,836,225, which
                            // still fits in uint.
                            pixels[i] = (ushort)Math.Min(0xFFFF, Math.Max(0, pixels[i] * (uint)0xFFFF / max));
                        });
                    }
                }
            }
            catch (Exception error)
            {
                Console.WriteLine(error.Message + Environment.NewLine + error.StackTrace);
            }
            return pixels;
        }

        /// <summary>
        /// Creates a grey image from an input image
        /// </summary>
        /// <param name="pixels">Pixel values</param>
        /// <returns>A grey image</returns>
        public static unsafe Bitmap ReadGrayBitmap(int[,] pixels)
        {
            // The array is indexed [x, y], so dimension 0 is the width.
            int w = pixels.GetLength(0);
            int h = pixels.GetLength(1);
            Bitmap b = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            try
            {
                BitmapData bitmapData = b.LockBits(new Rectangle(0, 0, b.Width, b.Height),
                    ImageLockMode.ReadWrite, b.PixelFormat);
                // Rows are laid out using the bitmap's stride, because 24-bit rows can be padded
                // beyond w * 3 bytes.
                int len = bitmapData.Stride;
                byte[] rgbValues = new byte[len * h];
                for (int x = 0; x < w; x++)
                {
                    for (int y = 0; y < h; y++)
                    {
                        int id = x * 3 + (y * len);
                        // uint.MaxValue >> 1 equals int.MaxValue, so the full positive int range
                        // maps to 0..255. Negative values clamp to 0. All three bytes get the same
                        // value, which gives a grey pixel.
                        rgbValues[id++] = (byte)Math.Max(0, Math.Min(255, pixels[x, y] * 255.0 / (uint.MaxValue >> 1)));
                        rgbValues[id++] = (byte)Math.Max(0, Math.Min(255, pixels[x, y] * 255.0 / (uint.MaxValue >> 1)));
                        rgbValues[id] = (byte)Math.Max(0, Math.Min(255, pixels[x, y] * 255.0 / (uint.MaxValue >> 1)));
                    }
                }

                Marshal.Copy(rgbValues, 0, bitmapData.Scan0, rgbValues.Length);
                b.UnlockBits(bitmapData);
            }
            catch (Exception error)
            {
                Console.WriteLine(error.Message + "\n" + error.StackTrace);
            }
            // A clone is returned, so the caller gets a bitmap separate from the one that was
            // locked and written.
            using (b)
                return (Bitmap)b.Clone();
        }

        /// <summary>
        /// Creates an RGB image from an input image
        /// </summary>
        /// <param name="pixels">Pixel values</param>
        /// <param name="width">Image width</param>
        /// <param name="height">Image heigth</param>
        /// <returns>An RGB image</returns>
        public static unsafe Bitmap ReadRGBBitmap(ushort[] pixels, int width, int height)
        {
            int w = width * 3;
            int h = height;
            Bitmap b = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            try
            {
                BitmapData bitmapData = b.LockBits(new Rectangle(0, 0, b.Width, b.Height),
                    ImageLockMode.ReadWrite, b.PixelFormat);
                // One output byte is written for each input sample, in the same interleaved order,
                // each row starting at a multiple of the bitmap's stride.
                int stride = bitmapData.Stride;
                byte[] rgbValues = new byte[stride * h];
                fixed (byte* pinnedRgbValues = rgbValues)
                    fixed (ushort* pinnedPixels = pixels)
                    {
                        byte* rgbValuesPointer = pinnedRgbValues;
                        ushort* pPixels = pinnedPixels;
                        // Keeping only the high byte reduces 16 bits to 8. For example, 0xABCD
                        // becomes 0xAB.
                        Parallel.For(0, w * h, x =>
                        {
                            *(rgbValuesPointer + (x / w) * stride + x % w) = (byte)(*(pPixels + x) >> 8);
                        });
                    }
                Marshal.Copy(rgbValues, 0, bitmapData.Scan0, rgbValues.Length);
                b.UnlockBits(bitmapData);
            }
            catch (Exception error)
            {
                Console.WriteLine(error.Message + "\n" + error.StackTrace);
            }
            using (b)
                return (Bitmap)b.Clone();
        }

        /// <summary>
        /// Makes the little endian pixel to big endian pixel
        /// </summary>
        /// <param name="pixel">Pixel to change endianness</param>
        /// <returns></returns>
        public static ushort ChangeEndianness(ushort pixel)
        {
            // The two bytes are swapped, so 0x1234 becomes 0x3412. The cast drops the bits shifted
            // above bit 15.
            return (ushort)((pixel >> 8) | (pixel << 8));
        }

        /// <summary>
        /// Stablishes a value between min and max
        /// </summary>
        /// <param name="value">Value to stablish limits</param>
        /// <param name="min">Min value possible</param>
        /// <param name="max">Max value possible</param>
        /// <returns>A value between range</returns>
        public static uint Clamp(uint value, uint min, uint max)
        {
            // If min is greater than max, the result is always min.
            return Math.Max(Math.Min(value, max), min);
        }

        /// <summary>
        /// This is the midpoint between the darkest and brightest values, not the mean. Values from
        /// 100 to 300 give 200. An empty array throws InvalidOperationException from Max.
        /// </summary>
        public static ushort AverageADU(ushort[] pixels)
        {
            ushort max = pixels.Max();
            ushort min = pixels.Min();
            return (ushort)((max - min) / 2 + min);
        }

        /// <summary>
        /// Calculates the Signal to noise ratio of the light frame from the average ADU of the dark frame
        /// </summary>
        /// <param name="pixels">Light frame pixels</param>
        /// <param name="dark">Dark frame pixels</param>
        /// <returns>The ratio between light and dark frame</returns>
        public static double SignalNoiseRatio(ushort[] pixels, ushort[] dark)
        {
            // Adding 1 keeps the divisor above zero for an all-zero dark frame. Midpoints of 200
            // and 100 give 201 / 101, about 1.99.
            var lightMax = AverageADU(pixels) + 1;
            var darkMax = AverageADU(dark) + 1;

            return (double)lightMax / darkMax;
        }
    }
}
