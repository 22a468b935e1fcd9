using System;
using System.IO;
using Rhino.Commands;
using Rhino.Runtime;
using syrarix.Commands;

namespace syrarix.Tests.Analysis;

/// <summary>
/// The script commands' arguments: what each parser accepts and refuses, and how a command ends
/// on refused or cancelled input.
/// </summary>
[Collection("Analysis")]
public sealed class ApiCommandTests
{
    /// <summary>
    /// The Analysis collection's shared host, so its managers and Box stay the same across tests
    /// here.
    /// </summary>
    private readonly AnalysisHost _host;

    public ApiCommandTests(AnalysisHost host) => _host = host;

    [Theory]
    [InlineData("2.5", 2.5)]
    [InlineData("-0", 0.0)]
    [InlineData("1e3", 1000.0)]
    public void Numbers_are_invariant_and_finite(string text, double expected) =>
        Assert.Equal(expected, ApiArguments.Number(text));

    /// <summary>
    /// "1,5" would be one and a half in a decimal-comma culture, so refusing it shows the parse
    /// ignores culture; the non-finite names and empty text are refused too.
    /// </summary>
    [Theory]
    [InlineData("1,5")]
    [InlineData("NaN")]
    [InlineData("Infinity")]
    [InlineData("")]
    public void Numbers_in_another_form_are_refused(string text) =>
        Assert.Throws<ArgumentException>(() => ApiArguments.Number(text));

    /// <summary>
    /// Season names match without regard to case, and the hemisphere flag moves them: Summer is 21
    /// June in the north and 21 December in the south.
    /// </summary>
    [Theory]
    [InlineData("Summer", false, 6, 21)]
    [InlineData("summer", true, 12, 21)]
    [InlineData("Winter", true, 6, 21)]
    [InlineData("Equinox", true, 3, 20)]
    [InlineData("12-31", false, 12, 31)]
    public void Dates_name_seasons_by_hemisphere_or_give_month_and_day(string text, bool south, int month, int day) =>
        Assert.Equal((month, day), ApiArguments.Date(text, south));

    /// <summary>
    /// Each part must have two digits, so "2-3" fails, and the day must exist in a non-leap year,
    /// so 29 February fails.
    /// </summary>
    [Theory]
    [InlineData("02-29")]
    [InlineData("2-3")]
    [InlineData("13-01")]
    [InlineData("Spring")]
    public void Dates_outside_a_non_leap_year_are_refused(string text) =>
        Assert.Throws<ArgumentException>(() => ApiArguments.Date(text, false));

    [Theory]
    [InlineData("-1")]
    [InlineData("24")]
    [InlineData("7.5")]
    public void Hours_are_whole_and_within_the_day(string text)
    {
        // The accepted upper bound is rechecked in every run, next to each refused value.
        Assert.Throws<ArgumentException>(() => ApiArguments.Hour(text));
        Assert.Equal(23, ApiArguments.Hour("23"));
    }

    [Fact]
    public void Analyses_are_named_not_numbered_and_limited_to_those_allowed()
    {
        Assert.Equal(ApiAnalysis.Daylight, ApiArguments.Analysis("daylight"));
        // Digit text that could cast to an enum value is refused, so an analysis is chosen only by
        // its name.
        Assert.Throws<ArgumentException>(() => ApiArguments.Analysis("3"));
        // The trailing arguments narrow the allowed set; Sunlight is a real name but lies outside
        // Wind and Microclimate.
        Assert.Throws<ArgumentException>(() => ApiArguments.Analysis("Sunlight", ApiAnalysis.Wind, ApiAnalysis.Microclimate));
    }

    [Fact]
    public void Object_ids_are_distinct_guids_and_modes_are_append_or_replace()
    {
        var id = Guid.NewGuid();
        // A repeated id collapses to a single entry.
        Assert.Equal(new[] { id }, ApiArguments.ObjectIds($"{id},{id}"));
        // One Guid.Empty refuses the whole list, even next to a valid id.
        Assert.Throws<ArgumentException>(() => ApiArguments.ObjectIds($"{id},{Guid.Empty}"));
        Assert.True(ApiArguments.Append("append"));
        Assert.False(ApiArguments.Append("Replace"));
        Assert.Throws<ArgumentException>(() => ApiArguments.Append("Add"));
    }

    [Fact]
    public void A_refused_value_fails_the_command_with_its_reason_and_changes_nothing()
    {
        var rain = _host.Managers.StormwaterManager.RainIntensity;
        // Kept to prove that none of the three refused runs wrote the value.
        double before = rain.CurrentValue;
        // Drains earlier output, so the Contains checks see only these runs.
        _host.TakeOutput();

        StandInHost.RunScript("syrarixApiSetRainIntensity 1,5", false);
        // This number parses but lies ten times past the maximum, so the range check refuses it by
        // the parameter's name.
        StandInHost.RunScript($"syrarixApiSetRainIntensity {rain.MaxValue * 10}", false);
        StandInHost.RunScript($"syrarixApiAddAnalysisGeometry Sunlight Replace {Guid.NewGuid():D}", false);

        string output = _host.TakeOutput();
        Assert.Contains("syrarixApiSetRainIntensity: '1,5' is not a finite number", output);
        Assert.Contains($"{rain.Name} must be between", output);
        Assert.Contains("is missing or unsupported for this analysis", output);
        Assert.Equal(before, rain.CurrentValue);
    }

    [Fact]
    public void The_view_focus_command_typed_on_the_command_line_sets_the_picked_focus()
    {
        var views = _host.Managers.ViewsManager;
        var saved = StandInHost.Input;
        // The fixture box's id and a newline answer the object prompt.
        StandInHost.Input = new StringReader($"{_host.Box}\n");
        try
        {
            Assert.Equal(Result.Success, StandInHost.RunCommand("syrarixAddViewFocus"));
            Assert.Contains(_host.Box, views.GetFocusSelectionGuids());
        }
        finally
        {
            StandInHost.Input = saved;
            // Without this, the added focus would stay in the shared ViewsManager for later tests.
            views.ClearFocusObjects();
        }
    }

    [Fact]
    public void Escape_at_a_prompt_cancels_the_command()
    {
        var saved = StandInHost.Input;
        // Esc at the first prompt makes RunCommand return Cancel rather than Failure.
        StandInHost.Input = new StringReader("Esc\n");
        try
        {
            Assert.Equal(Result.Cancel, StandInHost.RunCommand("syrarixApiSetAnalysis"));
        }
        finally
        {
            StandInHost.Input = saved;
        }
    }
}
