/*
 * Hands the entire application startup to the framework's hosting entry point.
 */
using Allevik.Framework.WebApp.Hosting;

AllevikApplication.StartApplication();
