namespace Erkennung.Base
{
    /// <summary>
    /// Über dieses Attribut kann ein Query-Typ mit seinem standardmäßigen Gewichtsprofil verknüpft werden.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class GewichtsvektorAttribut : Attribute
    {
        /// <summary>
        /// Konstruktor erstellt ein Kalibrierungsattribut.
        /// </summary>
        public GewichtsvektorAttribut(Type GewichtsTyp)
        {
            this.GewichtsTyp = GewichtsTyp;
        }


        /// <summary>
        /// Liefert das Gewichts-Objekt zu diesem Ding
        /// </summary>
        public Type GewichtsTyp { get; }
    }
}
