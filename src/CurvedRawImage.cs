using UnityEngine;
using UnityEngine.UI;

namespace SkinTrade
{
    // A RawImage that maps its quad through the CRT barrel warp. It can also tear: the picture's rows slide sideways and the whole frame rolls.
    internal sealed class CurvedRawImage : RawImage
    {
        /// <summary>
        /// 32 segments give a 33 x 33 grid of 1089 vertices on the clean path. The torn path uses
        /// 56 rows x 33 columns x 2 = 3696 vertices.
        /// </summary>
        const int Segments = 32;
        const int TearRows = 56;
        float _curvature;
        float _tear;
        float _roll;
        float _seed;

        static float Hash(float a, float b)
        {
            // Sine hash: the same (a, b) always gives the same value, so a fixed seed tears the
            // same rows in the same way on every rebuild.
            var v = Mathf.Sin(a * 127.1f + b * 311.7f) * 43758.5453f;
            return v - Mathf.Floor(v);
        }

        public float Curvature
        {
            get => _curvature;
            set
            {
                // Warp divides by (1 - k), so k must stay below 1. At k = 0.3 the corners stay put
                // (r2 = 1, factor 1). The centre is scaled by 1/0.7 ≈ 1.43 and the edge midpoints
                // by 0.85/0.7 ≈ 1.21, so the picture bulges outward.
                value = Mathf.Clamp(value, 0f, 0.3f);
                if (!Mathf.Approximately(value, _curvature))
                {
                    _curvature = value;
                    SetVerticesDirty();
                }
            }
        }

        public void SetGlitch(float tear, float roll, float seed)
        {
            // Rebuilding only on a change keeps a per-frame caller from re-meshing every frame.
            if (Mathf.Approximately(tear, _tear) && Mathf.Approximately(roll, _roll) && Mathf.Approximately(seed, _seed)) return;
            (_tear, _roll, _seed) = (tear, roll, seed);
            SetVerticesDirty();
        }

        public static Vector2 Warp(Vector2 q, float k)
        {
            if (k <= 0f) return q;
            float r2 = (q.x * q.x + q.y * q.y) * 0.5f;
            return q * ((1f - k * r2) / (1f - k));
        }

        // Inverse of Warp: where on the screen a model-space direction appears. Solved by fixed-point iteration, which converges in a few steps for these
        // strengths (the warp is nearly the identity there).
        public static Vector2 Unwarp(Vector2 p, float k)
        {
            if (k <= 0f) return p;
            var q = p;
            for (int i = 0; i < 8; i++)
            {
                float r2 = (q.x * q.x + q.y * q.y) * 0.5f;
                q = p * ((1f - k) / (1f - k * r2));
            }
            return q;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // Near-zero tear and roll take the clean path, so a settled glitch costs nothing.
            if (_tear > 0.001f || Mathf.Abs(_roll) > 0.0001f) { PopulateGlitched(vh); return; }

            vh.Clear();
            var r = GetPixelAdjustedRect();
            var ru = uvRect;
            Color32 c = color;

            for (int j = 0; j <= Segments; j++)
            for (int i = 0; i <= Segments; i++)
            {
                var uv01 = new Vector2((float)i / Segments, (float)j / Segments);
                var wq = Warp(uv01 * 2f - Vector2.one, _curvature);

                vh.AddVert(new Vector3(r.center.x + wq.x * r.width * 0.5f, r.center.y + wq.y * r.height * 0.5f, 0f),
                           c, new Vector2(ru.x + uv01.x * ru.width, ru.y + uv01.y * ru.height));
            }

            int stride = Segments + 1;
            for (int j = 0; j < Segments; j++)
            for (int i = 0; i < Segments; i++)
            {
                int a = j * stride + i;
                // Vertices are row-major, with index j * stride + i. a + stride is the same column
                // one row up.
                vh.AddTriangle(a, a + stride, a + stride + 1);
                vh.AddTriangle(a, a + stride + 1, a + 1);
            }
        }

        // The torn frame. Screen space is split into rows of quads; each row shears along x by its own pseudorandom amount and — now and then — by a much
        // larger one. Every vertex passes through the same Warp as the clean path.
        void PopulateGlitched(VertexHelper vh)
        {
            vh.Clear();
            var r = GetPixelAdjustedRect();
            var ru = uvRect;
            Color32 c = color;

            int v = 0;
            for (int j = 0; j < TearRows; j++)
            {
                // Most rows barely move; every so often one jumps a long way. The size scales with the tear strength.
                float big = Hash(j, _seed);
                // Hash is in [0, 1), so about 22% of rows jump by up to ±0.16 of the width. The
                // rest move by at most ±0.0125, and both are scaled by _tear.
                float t0 = (big > 0.78f) ? (Hash(j + 17f, _seed) - 0.5f) * 0.32f : (big - 0.5f) * 0.025f;
                // A slow ripple so every row has its own (still small) drift.
                float wobble = Mathf.Sin(j * 0.45f + _seed * 3.1f) * 0.012f;
                float tear = (t0 + wobble) * _tear;

                float v0 = (float)j / TearRows, v1 = (float)(j + 1) / TearRows;
                for (int i = 0; i <= Segments; i++)
                {
                    float u01 = (float)i / Segments;
                    // Each row has its own vertices, so neighbouring rows can slide apart.
                    foreach (float vv in new[] { v0, v1 })
                    {
                        // Positions are never sheared, only the UVs. The frame keeps its warped
                        // outline while the picture slides inside it.
                        var wq = Warp(new Vector2(u01, vv) * 2f - Vector2.one, _curvature);
                        vh.AddVert(new Vector3(r.center.x + wq.x * r.width * 0.5f, r.center.y + wq.y * r.height * 0.5f, 0f),
                                   c, new Vector2(ru.x + (u01 + tear) * ru.width, ru.y + (vv + _roll) * ru.height));
                    }
                }
                for (int i = 0; i < Segments; i++)
                {
                    // Each column holds (v0, v1) in that order. a and a + 1 are column i, and a +
                    // 2 and a + 3 are column i + 1.
                    int a = v + i * 2;
                    vh.AddTriangle(a, a + 1, a + 3);
                    vh.AddTriangle(a, a + 3, a + 2);
                }
                v += (Segments + 1) * 2;
            }
        }
    }
}
