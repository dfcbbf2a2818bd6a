using System.ComponentModel;
using BranoLin.Models;
using BranoLin.ViewModels;
using Xunit;

namespace BranoLin.Tests;

public class DeviceCardViewModelTests
{
    [Fact]
    public void CardShowsTheRefreshedStateAndStatusTexts()
    {
        var model = new DeviceInfo { Sn = "FT1000002", TcpPort = 9101 };
        var card = new DeviceCardViewModel(model);
        card.UpdateFromModel();
        Assert.Equal(("", "未知"), (card.NetworkStateText, card.StatusText));

        var changed = new List<string?>();
        card.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        (model.NetworkState, model.Status) = ("online", 101);
        card.UpdateFromModel();

        Assert.Equal(("在线", "缺纸"), (card.NetworkStateText, card.StatusText));
        Assert.Contains(nameof(card.NetworkStateText), changed);
        Assert.Contains(nameof(card.StatusText), changed);
        model.Status = 7;
        card.UpdateFromModel();
        Assert.Equal("其他错误", card.StatusText);
    }
}
