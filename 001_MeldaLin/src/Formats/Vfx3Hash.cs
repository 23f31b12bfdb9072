/*
 * Computes a 64-bit hash of a byte string, choosing a mixing scheme by length: separate branches
 * handle 0, 1–3, 4–7, 8–16, 17–32, 33–64 and 65–96 bytes, Long handles 97–256 bytes in 64-byte
 * blocks, and any longer input gives null. Every branch reads words in little-endian order through
 * U and V, and the middle branches share Mix to fold two 64-bit words with a carried value. The
 * string overload hashes the UTF-8 bytes, so the length limit counts bytes, not characters.
 */
using System.Buffers.Binary;
using System.Text;

namespace MeldaLin.Formats;

/// <summary>
/// The game's string hash, shared by the Vfx3 resources: a 64-bit,
/// non-cryptographic hash over the bytes of a name.
/// </summary>
public static class Vfx3Hash
{
    private const ulong K0 = 0xC3A5C85C97CB3127, K1 = 0xB492B66FBE98F273, K2 = 0x9AE16A3B2F90404F;
    private const ulong K33 = 0x9AE16A3B2F904031, K65 = 0x9AE16A3B2F903FDD;

    private static ulong R(ulong x, int r) => ulong.RotateRight(x, r);

    private static ulong U(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt64LittleEndian(b[at..]);

    private static ulong V(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b[at..]);

    /// <summary>
    /// Folds the 16 bytes at offset at with last and third under mul. In C#, + binds tighter than
    /// ^, so the second product multiplies (the rotations and sums) XOR d, not a sum that includes
    /// d.
    /// </summary>
    private static ulong Mix(ReadOnlySpan<byte> b, int at, ulong last, ulong third, ulong mul)
    {
        ulong a = U(b, at) * K1, c = U(b, at + 8);
        ulong d = last + a + R(c + K2, 18);
        ulong e = (R(last, 30) + third * K2 + R(c + a, 43) ^ d) * mul;
        return (d ^ (e >> 47) ^ e) * mul;
    }

    /// <summary>The hash of a set or emitter name, over its UTF-8 bytes.</summary>
    public static ulong? Of(string name) => Of(Encoding.UTF8.GetBytes(name));

    /// <summary>The hash of the bytes given, or <see langword="null"/> for a name that long (past 256).</summary>
    public static ulong? Of(ReadOnlySpan<byte> b)
    {
        int a = b.Length;
        ulong c = (ulong)a;
        if (a <= 16)
        {
            // The two 8-byte reads at 0 and a-8 overlap when a is under 16; for a = 10 they cover
            // bytes 0–7 and 2–9.
            if (a >= 8)
            {
                ulong mul = K2 + c * 2, e = U(b, a - 8), f = U(b, 0) + K2;
                ulong x = (e + R(f, 25)) * mul, y = (f + R(e, 37) * mul ^ x) * mul;
                y = (x ^ (y >> 47) ^ y) * mul;
                return (y ^ (y >> 47)) * mul;
            }
            // The two 4-byte reads at 0 and a-4 overlap below 8 bytes; for a = 5 they cover bytes
            // 0–3 and 1–4.
            if (a >= 4)
            {
                ulong mul = K2 + c * 2, e = V(b, a - 4);
                ulong x = (e ^ (c + (V(b, 0) << 3))) * mul, y = (e ^ (x >> 47) ^ x) * mul;
                return (y ^ (y >> 47)) * mul;
            }
            // Uses the first, middle (a>>1) and last byte; a = 1 uses b[0] in all three places,
            // and a = 3 uses bytes 0, 1 and 2.
            if (a > 0)
            {
                ulong x = (c + ((ulong)b[a - 1] << 2)) * K0
                    ^ (((ulong)b[a >> 1] << 8) + b[0]) * K2;
                return (x ^ (x >> 47)) * K2;
            }
            return K2;
        }
        if (a <= 32)
        {
            // Mix takes bytes 0–15, with the last 8 bytes (times mul) as last and the 8 before
            // them as third; for a = 20 those are bytes 12–19 and 4–11.
            ulong mul = K2 + c * 2, x = Mix(b, 0, U(b, a - 8) * mul, U(b, a - 16), mul);
            return (x ^ (x >> 47)) * mul;
        }
        if (a <= 64)
        {
            // One Mix runs over the head (bytes 0–31) with the fixed K33, and one over the final
            // 32 bytes with the length-dependent mul, and the two are combined.
            ulong mul = K33 + c * 2;
            ulong lo = Mix(b, 0, U(b, 24) * K33, U(b, 16), K33);
            ulong hi = Mix(b, a - 32, U(b, a - 8) * mul, U(b, a - 16), mul);
            return ((lo ^ (lo >> 47)) + (hi ^ (hi >> 47)) * mul) * mul;
        }
        if (a <= 96)
        {
            ulong mul = K65 + c * 2;
            ulong lo = Mix(b, 0, U(b, 24) * K65, U(b, 16), K65);
            ulong hi = Mix(b, 32, U(b, 56) * mul, U(b, 48), mul);
            // The two Mix calls cover the first 64 bytes, and these reads take the last 32, which
            // overlap them when a is under 96.
            ulong pa = U(b, a - 8) * mul, pb = U(b, a - 32) * K1, pc = U(b, a - 24);
            ulong x = pa + pb + R(pc + K2, 18) + (hi ^ (hi >> 47));
            ulong y = (x ^ (R(pa, 30) + (lo ^ (lo >> 47)) + U(b, a - 16) * K2 + R(pc + pb, 43))) * mul;
            y = (x ^ (y >> 47) ^ y) * mul;
            return (((hi >> 21) + (lo >> 17) + (y ^ (y >> 47)) * 9) * mul);
        }
        // Long's do-while stops only once at reaches end, which needs at least 65 bytes; this
        // branch reaches it with 97 or more.
        if (a <= 256)
        {
            return Long(b);
        }
        return null;
    }

    /// <summary>
    /// The game's 64-byte-round loop for names of 97 to 256 bytes, then one
    /// more round over the last stretch.
    /// </summary>
    private static ulong Long(ReadOnlySpan<byte> b)
    {
        // end is the start of the last, possibly partial, 64-byte block: for a = 97 it is 64 and
        // the loop runs once; for a = 256 it is 192, so three rounds cover bytes 0–191.
        int a = b.Length, at = 0, end = (a - 1) & ~63;
        ulong e = 0, f = 0, g = 0, i = 0;
        ulong k = 2480279821605975764, l = 1390051526045402406;
        ulong m = U(b, 0) + 95310865018149119;
        // Each round loads eight words of one block and updates the carried state e, f, g, i, k, l
        // and m; na to ne live for one round only.
        do
        {
            ulong s = U(b, at), t = U(b, at + 8), v = U(b, at + 16), x = U(b, at + 24);
            ulong u = U(b, at + 32), w = U(b, at + 40), y = U(b, at + 48), z = U(b, at + 56);
            ulong lane = f + m;
            m = R(i + l, 33) * K1;
            ulong na = k + e + y;
            ulong nb = lane + k + t;
            e = s + e * K1;
            ulong nc = m + g + u;
            k = w + f + R(na, 42) * K1;
            l = R(nb, 37) * K1 ^ g;
            g = t + v + e;
            f = x + g;
            ulong nd = e + i + x + l;
            ulong ne = w + y + nc;
            i = z + ne;
            e = R(g, 44) + e + R(nd, 21);
            g = nc + v + z + k;
            g = R(ne, 44) + nc + R(g, 21);
            at += 64;
        } while (at != end);

        // The last round, over the final 64 bytes, loading each word back
        // from the end in the game's order.
        int n = (a - 1) & 63;
        // The final multiplier depends on the low byte of l left by the loop: K1 plus an even
        // number from 0 to 510.
        ulong o = (l & 255) * 2 + K1;
        ulong p = (ulong)n;
        // Since end + n equals a - 1, these offsets span a - 64 to a - 1; for a = 97 that is bytes
        // 33–96, overlapping the block the loop already took.
        ulong q = U(b, end + n - 7), r = U(b, end + n - 15);
        ulong spill = U(b, end + n - 23);
        ulong s1 = U(b, end + n - 39), s2 = U(b, end + n - 47), sixfour = U(b, end + n - 55);
        f = i + p + f;
        i = f + i + p;
        ulong nb2 = k + e + r;
        e = U(b, end + n - 63) + e * o;
        ulong nd2 = k + m + sixfour + f;
        ulong w6 = sixfour + s2 + e;
        ulong nc2 = spill + f * 9 + R(nb2, 42) * o;
        l = i + l;
        ulong a1 = R(l, 33);
        ulong w9 = R(nd2, 37) * o ^ g * 9;
        m = g + a1 * o + U(b, end + n - 31);
        g = e + i + w9 + s1;
        l = spill + r + m;
        nb2 = q + l;
        nd2 = m + s2 + nc2 + q;
        l = R(l, 44) + m + R(nd2, 21);
        // By precedence this is nb2 XOR (s1 + w6).
        nd2 = (nb2 ^ s1 + w6) * o;
        nb2 = (nb2 ^ (nd2 >> 47) ^ nd2) * o;
        g = (l ^ (R(w6, 44) + e + R(g, 21))) * o;
        g = (l ^ (g >> 47) ^ g) * o;
        g = ((g ^ (g >> 47)) + a1) * o;
        // Likewise g is XORed with the whole sum that follows it.
        l = (g ^ w9 + ((nc2 ^ (nc2 >> 47)) * K0) + (nb2 ^ (nb2 >> 47)) * o) * o;
        g = (g ^ (l >> 47) ^ l) * o;
        return (g ^ (g >> 47)) * o;
    }
}
