/*
 * Declares the contract for a component that counts API failures and DNS ping failures separately,
 * can be started and stopped, and raises events when a fail-open session is required or has
 * expired.
 */
using System;

namespace DraraRel.WindowsAgent.Clients
{
    public interface IFailOpenManager : IDisposable
    {
        event FailOpenSessionExpiredEventHandler FailOpenSessionExpired;
        event FailOpenSessionRequiredEventHandler FailOpenSessionRequired;
        bool Enabled { get; }
        int ApiFailuresCounter { get; }
        int DnsPingFailuresCounter { get; }
        IClient Client { get; set; }
        bool Running { get; }
        void Stop();
        void Start();
        void ApiRequestFailed();
        void DnsPingFailed();
        void ResetFailures();
        void ResetApiFailures();
        void ResetDnsPingFailures();
    }
}
