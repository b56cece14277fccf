using RenmeMex.SA.DAL.RenmeMexSADBContextTableAdatpers;
using RenmeMex.SA.DBEntities.RenmeMexSADB;
using RenmeMex.SA.DBEntities.SplitingClasses;
using RenmeMex.SA.EntitiesMapper;
using RenmeMex.SystemUnderTest.Common.SMTP;
using AldeLix.Properties;
using AldeLix.DraroLio.ForegroundProcesses.ForegroundProcessManager;
using AldeLix.DraroLio.MessageCenter;
using AldeLix.DraroLio.SBCS;
using AldeLix.DraroLio.ScreenManager.Events;
using Zenlelin.Common;
using AldeLix.Services.Domain;
using AldeLix.Services.MessageCenter;
using AldeLix.Services.Node.observer;
using AldeLix.Services.Profiles.services;
using AldeLix.Services.Reporting.VideoRecoringOnNode;
using AldeLix.Services.ScreenLoadManager;
using AldeLix.Services.ScreenManager.Actions;
using AldeLix.Services.ScreenManager.Background;
using AldeLix.Services.ScreenManager.Info;
using AldeLix.Services.ScreenManager.Processes;
using AldeLix.Services.ScreenManager.Profiling;
using AldeLix.Services.ScreenManager.Scheduling;
using AldeLix.Services.ScreenManager.ScreenInfo;
using AldeLix.Services.ScreenManager.ScreenLoaderAPI;
using AldeLix.Services.ScreenManager.ScreenRotation;
using AldeLix.Services.Services;
using AldeLix.Services.Services.eventbus;
using Zenlelin.Domain.VideoRecoring;
using AldeLix.Services.VideoRecoring;
using AldeLix.Services.VideoRecoring.VideoRecoringOnNode;
using AldeLix.StorageLogic;
using Zenlelin.Domain.Nodes.NodeProfile;
using Zenlelin.Domain.Screens;
using Zenlelin.Domain.Screens.NodeProfile;
using AldeLix.Delete;
using AldeLix.Http;
using AldeLix.DraroLio.Enums;
using AldeLix.DraroLio.Helpers;
using AldeLix.DraroLio.HotKeys;
using AldeLix.DraroLio.Info_classes;
using AldeLix.DraroLio.InternetConnection;
using AldeLix.DraroLio.Modules.ModulesEvents;
using AldeLix.DraroLio.NewSchedulingLogic;
using AldeLix.DraroLio.OldSchedulingLogic;
using Md.Common.DbHelper;
using AldeLix.Services.Node.Events;
using AldeLix.Services.Node.NodeServices;
using AldeLix.Services.Node.SignalR;
using AldeLix.Services.Screens.ContenPollerService;
using AldeLix.Services.Screens.Containers;
using AldeLix.Services.Screens.Health;
using AldeLix.Services.Screens.ScreenSchedulers.ContenSchedulers;
using AldeLix.Services.Screens.ScreenSchedulers.Events;
using AldeLix.Services.Screens.Scheduling;
using AldeLix.Services.Singletones;
using AldeLix.Services.Singletones.SettingsService;
using AldeLix.Services.Startup;
using Zenlelin.Domain.EmailAlerts;
using Zenlelin.Domain.Monitoring;
using Zenlelin.Domain.Monitoring.Screens;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Web.UI;
using System.Windows.Forms;
using log4net;
using Zenlelin.Domain.Nodes.Screens;
using AldeLix.Http.HttpServices;
using Prof.CrossAppDomain.ProfilingExtended.PE_Services;
using Zenlelin.Domain.Resources;
using Zenlelin.Domain.Applications;
using Zenlelin.Domain.Nodes.PairedDevices;

namespace AldeLix.DraroLio.ScreenManager
{
    public static partial class ScreenManager
    {
        /// <summary>
        /// Brings up the screen side of the player in a fixed order: load screens, stop their
        /// schedules, rebuild info, send backgrounds, hook display changes, gather processes and
        /// applications, then fire start options.
        /// </summary>
        public static void Init(bool isForcedRestart = false)
        {
            // Within two minutes of boot, waits StartPlayingDelay seconds before anything else,
            // e.g. a setting of 30 blocks this thread for 30000 ms.
            if (UpTimeMinutes() <= 2)
                Thread.Sleep(SettingsService.Instance.Config.StartPlayingDelay * 1000);
            // Splash updates only run while a splash exists and has not finished; every call is
            // marshalled with Invoke onto the splash's UI thread.
            if (Splash != null && !IsSplashFinished)
                Splash.Invoke(new Action(() =>
                {
                    Splash.AdvanceVersion();
                }));


            if (Splash != null && !IsSplashFinished)
            {
                // The step text is kept in Tag, and AdvancePG reads it back from there inside the
                // UI callback.
                Splash.Tag = "Loading From Database ";
                Splash.Invoke(new Action(() =>
                {
                    Splash.AdvancePG(Splash.Tag.ToString());
                }));



            }



            // Registered screens must be loaded before the loop below, which only sees what this
            // fills in.
            FillMyRegisteredScreens();
            
            // A null list skips the stop step; no schedule is stopped in that case.
            if (ScreenInfoList != null)
            {
                // Only screens whose scheduler is running are stopped, so playback does not start
                // on top of an old schedule.
                foreach (var screen in ScreenInfoList)
                    if (screen.IsSchedulerRunning()) screen.ContentManager.StopContent(false);
            }


            if (Splash != null && !IsSplashFinished)
            {
                Splash.Tag = "Loading Info ";
                Splash.Invoke(new Action(() =>
                {
                    Splash.AdvancePG(Splash.Tag.ToString());
                }));
                
            }


            // Screen info is rebuilt before backgrounds are sent, since sending works on this
            // list.
            FillScreensInfoList();
            SendBackgoundToScreens();



            if (Splash != null && !IsSplashFinished)
            {
                Splash.Tag = "Loading Processes";
                Splash.Invoke(new Action(() =>
                {
                    Splash.AdvancePG(Splash.Tag.ToString());
                }));


            }
            // Subscribed after the info list is filled, so a display change only ever updates a
            // populated list.
            SystemEvents.DisplaySettingsChanged += UpdateScreenInfo;
            GetAllRelevantRunningProcesses();
            FillApplications();

            if (Splash != null && !IsSplashFinished)
            {
                Splash.Tag = "Loading Events ";
                Splash.Invoke(new Action(() =>
                {
                    Splash.AdvancePG(Splash.Tag.ToString());
                }));
                
            }

            // Runs last, after screens, processes and applications are ready; isForcedRestart is
            // passed through unchanged.
            FireStartOptions(isForcedRestart);
        }
    }
}
