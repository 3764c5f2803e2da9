/*
 * Holds one trace record as separate settable values: text labels, integer status, size and
 * pre-trigger counts, X scale, offset and units, Y plot limits and units, and several float arrays
 * plus a timestamp. Every property reads or writes its own backing field directly. No property
 * validates its value, and none is derived from another, so callers must keep related values
 * consistent themselves.
 */
namespace AcopControl
{
   public class AcopTrace
   {
        private string nameString, descString, statusString;
        private int    sts,siz, preTrig;
        private float  sclX, offX;
        private string unitsXString;
        private float  pMaxY, pMinY;
        private string unitsYString;
        /// <summary>
        /// The array properties store and return the caller's array reference itself, not a copy,
        /// so changes made through either side after assignment show up on the other.
        /// </summary>
        private float[] x, y;
        /// <summary>
        /// Jagged array: each inner array may have its own length, and nothing here requires them
        /// to match Size or each other.
        /// </summary>
        private float[][] yy;
        private float[] yAve, yRef;
        private double timeStamp ;

        /// <summary>
        /// Leaves every field at its default, so strings and arrays are null and numbers zero until
        /// a setter runs.
        /// </summary>
        public AcopTrace()
      {
      }
      public string Name
      {
         get
         {
            return nameString;
         }
         set
         {
            nameString = value;
         }
      }
      public string Description
      {
         get
         {
            return descString;
         }
         set
         {
            descString = value;
         }
      }
      public string StatusString
      {
         get
         {
            return statusString;
         }
         set
         {
            statusString = value;
         }
      }
      public int Status
      {
         get
         {
            return sts;
         }
         set
         {
            sts = value;
         }
      }
      /// <summary>
      /// Not derived from or checked against the lengths of XAxis, Trace or the other arrays.
      /// </summary>
      public int Size
      {
         get
         {
            return siz;
         }
         set
         {
            siz = value;
         }
      }
      public int PreTrigger
      {
         get
         {
            return preTrig;
         }
         set
         {
            preTrig = value;
         }
      }
      public float ScaleX
      {
         get
         {
            return sclX;
         }
         set
         {
            sclX = value;
         }
      }
      public float OffsetX
      {
         get
         {
            return offX;
         }
         set
         {
            offX = value;
         }
      }
      public string UnitsX
      {
         get
         {
            return unitsXString;
         }
         set
         {
            unitsXString = value;
         }
      }
      /// <summary>
      /// PlotMaxY and PlotMinY are stored independently, and nothing keeps the minimum below the
      /// maximum.
      /// </summary>
      public float PlotMaxY
      {
         get
         {
            return pMaxY;
         }
         set
         {
            pMaxY = value;
         }
      }
      public float PlotMinY
      {
         get
         {
            return pMinY;
         }
         set
         {
            pMinY = value;
         }
      }
      public string UnitsY
      {
         get
         {
            return unitsYString;
         }
         set
         {
            unitsYString = value;
         }
      }
      public float[] XAxis
      {
         get
         {
            return x;
         }
         set
         {
            x = value;
         }
      }
      public float[] Trace
      {
         get
         {
            return y;
         }
         set
         {
            y = value;
         }
      }
      public float[][] TraceSequence
      {
         get
         {
            return yy;
         }
         set
         {
            yy = value;
         }
      }
      public float[] TraceAverage
      {
         get
         {
            return yAve;
         }
         set
         {
            yAve = value;
         }
      }
      public float[] TraceReference
      {
         get
         {
            return yRef;
         }
         set
         {
            yRef = value;
         }
      }

      public double TraceTimeStamp
      {
         get
         {
            return this.timeStamp;
         }
         set
         {
            this.timeStamp = value;
         }
      }
   }
}
