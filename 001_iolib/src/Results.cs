using System;

namespace iolib
{
    public class ActivationInfo
    {
        public byte Index { get; set; }
        public DateTime Date { get; set; }
    }

    public class SpectrometrResult
    {
        public byte LedId { get; set; }
        public byte[] Data { get; set; }
    }

    public class UltrasoundMinMaxResult
    {
        public short Min { get; set; }
        public short Max { get; set; }
        public short Avr { get; set; }
    }

    /// <summary>
    /// A measure command was asked for while the phones are not connected.
    /// </summary>
    public class BioInductorException : Exception
    {
    }
}
