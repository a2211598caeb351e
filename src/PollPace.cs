/*
 * Lengthens a poll interval after failures: with normal 5000, one failure gives 10000, two give
 * 20000 and three or more give 60000. The result never drops below normal, and zero or negative
 * failures return normal.
 */
using System;

namespace DorreVel.Kasa {
  static class PollPace {
    static readonly int[] Steps={10000,20000,60000};

    public static int Interval(int normal,int failures) {
      return failures>0 ? Math.Max(normal,Steps[Math.Min(failures,Steps.Length)-1]) : normal;
    }
  }
}
