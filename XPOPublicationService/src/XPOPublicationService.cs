/*
 * A Windows service that reads an app setting naming a publications configuration file when it
 * starts, builds a publication manager from that file and publishes. When it stops, it unpublishes
 * and drops the manager. The manager is the only state kept between the start and stop calls.
 */
using System;
using System.Configuration;
using System.ServiceProcess;
using System.Diagnostics;

namespace XPOPublicationService
{
    public class XPOPublicationService : ServiceBase
    {
        private TraceSwitch traceSwitch;
        private XPOPublication.PublicationManager publicationManager;

        public System.Diagnostics.TraceSwitch TraceSwitch
        {
            get
            {
                // The switch is created on first access, with default level "2" (Warning) unless
                // the config file overrides it.
                if (traceSwitch == null)
                    traceSwitch = new System.Diagnostics.TraceSwitch("XPOPublication", String.Empty, "2");
                return traceSwitch;
            }
        }

        private System.ComponentModel.IContainer components = null;

        public XPOPublicationService()
        {
            this.InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            string configurationFile = ConfigurationManager.AppSettings["Publications"];
            if (!String.IsNullOrEmpty(configurationFile))
            {
                Trace.TraceInformation("Using configuration file '" + configurationFile + "'.");
                publicationManager = XPOPublication.PublicationManager.FromXml(configurationFile);
                publicationManager.Publish();
            }
            else
            {
                Trace.TraceError("The app setting for the configuration file couldn't be found.");
                // Throwing from OnStart makes the service fail to start rather than run without
                // publications.
                throw new InvalidOperationException("The app setting for the configuration file couldn't be found.");
            }
        }

        protected override void OnStop()
        {
            // The manager built in OnStart is unpublished, then released so a later start builds a
            // fresh one.
            publicationManager.UnPublish();
            publicationManager = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "XPOPublication";
        }
    }
}
