/*
 * An anonymous MVC controller with three small actions: an OPTIONS handler that answers with an
 * empty body, a home page that sets the title and renders its default view, and a GET that returns
 * the name of the current identity.
 */
using System;
using System.Security.Cryptography;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using Gateway.Filters;
using Gateway.Util;
using Zenlelin.Common;
using Zenlelin.Common.Domain.Models;
using Zenlelin.Domain.Core.Constants.Web;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Domain.Core.RealtimeInteraction.ReceivedDataModels;
using Zenlelin.Domain.Core.TempDataStorage;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Infrastructure.Util;
using Zenlelin.Services;
using Zenlelin.Services.Helpers;
using Zenlelin.Services.Interfaces;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;

namespace Gateway.Controllers
{
    [System.Web.Http.AllowAnonymous]
    public class HomeController : Controller
    {
        [System.Web.Mvc.HttpOptions]
        public string OptionsPlaylist()
        {
            // A null string result becomes an empty response body, so an OPTIONS request routed
            // here succeeds with no content.
            return null;
        }

        public ActionResult Index()
        {
            ViewBag.Title = "Home Page";

            return View();
        }

        [System.Web.Mvc.HttpGet]
        public string GetUser()
        {
            // The name comes from whatever principal the pipeline attached; no authentication
            // check happens in this action.
            return User.Identity.Name;
        }
    }

}
