namespace Erkennung.Base
{

    /// <summary>
    /// Basisklasse für typspezifische Gewichtsvektoren.
    /// </summary>
    public abstract class Gewichtsvektor : IGewichte
    {
        #region Private Methoden

        /// <summary>
        /// Threshold for Erkennbar; with the default 1, any scaling that leaves Restgewicht below
        /// the full value of 1 makes the vector unusable for normalisation.
        /// </summary>
        protected float MinimalesRestgewicht = 1f;

        /// <summary>
        /// Konstruktor schützt die Klasse davor, selbständig verwendet zu werden.
        /// </summary>
        protected Gewichtsvektor() { }
        #endregion
        #region Öffentliche Methoden und Eigenschaften.


        /// <summary>
        /// Methode gibt den potentiell zu erreichenden Wert für die Ähnlichkeit der zugrunde liegenden Werte
        /// zurück. Das entspricht der Summe der in diesem Gewichtsvektor enthaltenen Werte.
        /// </summary>

        public float Restgewicht { get; protected set; } = 1.0f;

        /// <summary>
        /// Berechnet die Ähnlichkeit zweier Vektoren auf Basis dieser Gewichte.
        /// </summary>
        /// <param name="qbeWeights">Die Gewichte des zu prüfenden Vektors.</param>
        /// <returns>Erkennungswert 0 (absolut verschieden) bis 1 (identisch).</returns>
        public abstract float Gewichte(Gewichtsvektor qbeWeights);

        /// <summary>
        /// Justiert die vorhandenen Gewichte so, dass die Gesamtsumme der Gewichte x ergibt.
        /// </summary>

        public abstract void Normiere();

        /// <summary>
        /// Query.Erkenne with normalisation returns 0 when this is false after Normiere.
        /// </summary>
        public bool Erkennbar
        {
            get
            {
                return Restgewicht >= MinimalesRestgewicht;
            }
        }

        #endregion
    }
}
