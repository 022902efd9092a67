// Stand-in for iTextSharp.awt.geom.AffineTransform of iTextSharp 5, which the served LGPL port
// (iTextSharp.LGPLv2.Core) lacks. Compiled into the PDF exporter; only the members it calls.
// A point (x, y) maps to (m00 x + m01 y + m02, m10 x + m11 y + m12).
using System;

namespace iTextSharp.awt.geom
{
    public class AffineTransform
    {
        private double m00 = 1, m10, m01, m11 = 1, m02, m12;

        public AffineTransform() { }

        public AffineTransform(AffineTransform t)
        {
            m00 = t.m00; m10 = t.m10; m01 = t.m01; m11 = t.m11; m02 = t.m02; m12 = t.m12;
        }

        /// <summary>Translates before this transform, like the other instance operations.</summary>
        public void Translate(double tx, double ty)
        {
            m02 += m00 * tx + m01 * ty;
            m12 += m10 * tx + m11 * ty;
        }

        public void Scale(double sx, double sy)
        {
            m00 *= sx; m10 *= sx; m01 *= sy; m11 *= sy;
        }

        /// <summary>Rotates counter-clockwise by theta radians before this transform.</summary>
        public void Rotate(double theta)
        {
            double c = Math.Cos(theta), s = Math.Sin(theta);
            double n00 = m00 * c + m01 * s, n01 = m01 * c - m00 * s, n10 = m10 * c + m11 * s, n11 = m11 * c - m10 * s;
            m00 = n00; m01 = n01; m10 = n10; m11 = n11;
        }

        /// <summary>Makes this transform followed by t.</summary>
        public void PreConcatenate(AffineTransform t)
        {
            double n00 = t.m00 * m00 + t.m01 * m10, n01 = t.m00 * m01 + t.m01 * m11, n02 = t.m00 * m02 + t.m01 * m12 + t.m02;
            double n10 = t.m10 * m00 + t.m11 * m10, n11 = t.m10 * m01 + t.m11 * m11, n12 = t.m10 * m02 + t.m11 * m12 + t.m12;
            m00 = n00; m01 = n01; m02 = n02; m10 = n10; m11 = n11; m12 = n12;
        }

        /// <summary>Maps numPts (x, y) pairs of src, from srcOff on, into dst from dstOff on.</summary>
        public void Transform(double[] src, int srcOff, double[] dst, int dstOff, int numPts)
        {
            for (int i = 0; i < numPts; i++, srcOff += 2, dstOff += 2)
            {
                double x = src[srcOff], y = src[srcOff + 1];
                dst[dstOff] = m00 * x + m01 * y + m02;
                dst[dstOff + 1] = m10 * x + m11 * y + m12;
            }
        }

        /// <summary>Fills m with m00, m10, m01, m11, m02, m12.</summary>
        public void GetMatrix(double[] m)
        {
            m[0] = m00; m[1] = m10; m[2] = m01; m[3] = m11; m[4] = m02; m[5] = m12;
        }
    }
}
