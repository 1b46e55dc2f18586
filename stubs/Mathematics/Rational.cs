// Stand-in for the third-party Mathematics.RationalNumbers library (not served):
// an exact fraction with the members WELSATROVegasConverter and PE3Export call.
using System;
using System.Numerics;

namespace Mathematics.RationalNumbers
{
    public struct Rational
    {
        private readonly BigInteger numerator;
        private readonly BigInteger denominator;

        public Rational(BigInteger numerator, BigInteger denominator)
        {
            if (denominator.IsZero) throw new DivideByZeroException("Rational with a zero denominator");
            if (denominator.Sign < 0) { numerator = -numerator; denominator = -denominator; }
            BigInteger gcd = BigInteger.GreatestCommonDivisor(numerator, denominator);
            if (gcd > 1) { numerator /= gcd; denominator /= gcd; }
            this.numerator = numerator;
            this.denominator = denominator;
        }

        public BigInteger Numerator { get { return numerator; } }

        public BigInteger Denominator { get { return denominator.IsZero ? BigInteger.One : denominator; } }

        public static Rational operator *(Rational a, Rational b)
        {
            return new Rational(a.Numerator * b.Numerator, a.Denominator * b.Denominator);
        }

        public double ToDouble()
        {
            return (double)Numerator / (double)Denominator;
        }
    }
}
