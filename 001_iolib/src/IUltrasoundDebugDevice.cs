/*
 * Declares the operations of a debug device connection: opening and closing it, reading version
 * and serial, setting up and activating codes, reading status, and starting or stopping individual
 * sensors and measurement runs. The interface fixes only signatures, so call order and transport
 * are left to implementations.
 */
using System;
using System.Collections.Generic;

namespace iolib
{
    public interface IUltrasoundDebugDevice
    {
        void Open();
        bool IsConnected();
        void Close();

        string GetVersion();
        string GetSerial();
        byte[] GetSerialBytes();

        bool InitCodes(string serial, string[] activationCodes, string unblockCode);

        DeviceStatusSensorsBoard GetStatus();

        byte[] GetFingerprintImage(int blockIndex);

        /// <summary>
        /// Callers using this interface get these default values even if an implementation declares
        /// different ones, because defaults come from the declared type at the call site.
        /// </summary>
        void ToggleSpectrometr(bool isStart, byte ledList = 0x3E, byte ledPower = 0x3C, short sampleRate = 50, byte sampleAverage = 4, short pulseWidth = 411, short adcRange = 4096, byte bufferSeconds = 10);
        IEnumerable<SpectrometrResult> GetSpectrometrData();

        byte GetPulseAndOxy(bool isPulse, bool isOxy);
        void ToggleFreq(bool isStart, int freq, byte cycle);
        void SetupPulse(byte background, byte measure, byte power);

        void ToggleFingerprint(bool isStart);

        float ToggleTemperature(bool isStart);
        float ToggleHumidity(bool isStart);

        void Init(bool isStart);

        bool Activate(string activationCode);

        void RunEcg(short ecqFreq);
        void StopEcg();

        void RunSgr(short ecgFreq);
        /// <summary>
        /// Unlike StopEcg, ending this run returns an UltrasoundMinMaxResult, so callers must read
        /// the result from this call.
        /// </summary>
        UltrasoundMinMaxResult StopSgr();

        short[] GetRawEcg();

        UInt16 GetKGRSensity();
        void SetKGRSensity(UInt16 sensity);

        float GetCurrentTemp();
        byte GetCurrentHumidity();
    }
}
