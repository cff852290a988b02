/*
 * Checks that saving in YQPayConfigurationViewModel hands the callback a configuration with the
 * edited BranchId and every other field unchanged.
 */
using System.Reactive.Linq;
using System;
using Xunit;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Wpf.ViewModels;

namespace ZallaTix.Tests
{
    public class ConfigurationViewModelTests
    {
        [Fact]
        public void SaveKeepsEveryField()
        {
            YPayConfiguration saved = null;
            var viewModel = new YQPayConfigurationViewModel(null, null,
                new YPayConfiguration { Server = "http://127.0.0.1:1", AuthorizationToken = "key", BranchId = "2", OrderPrefix = "ZT" },
                configuration => saved = configuration, null);
            viewModel.BranchId = "3";

            // Closing the window after saving needs WPF's Dispatcher, which Mono lacks.
            viewModel.SaveCommand.ThrownExceptions.Subscribe();
            // The error handler swallows the failure from closing the window; the save callback
            // has still filled saved, which the assertion relies on.
            viewModel.SaveCommand.Execute().Subscribe(_ => { }, _ => { });

            Assert.Equal(("http://127.0.0.1:1", "key", "3", "ZT"),
                (saved.Server, saved.AuthorizationToken, saved.BranchId, saved.OrderPrefix));
        }
    }
}
