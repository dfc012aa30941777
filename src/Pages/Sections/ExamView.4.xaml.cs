using WelriNix.Maui.Student.Resources.Fonts;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Core;
using System.Text.Json;

namespace WelriNix.Maui.Student.Pages.Sections;

public partial class ExamView
{
}
