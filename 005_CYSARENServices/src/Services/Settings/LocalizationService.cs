using CYSAREN.Core.Models;
using CYSAREN.Domain.Entities;
using System;

namespace CYSAREN.Services.Settings;

public sealed partial class LocalizationService
{
    private sealed class LanguageOverrideScope : IDisposable
    {
        private readonly AppLanguage? _previous;
        public LanguageOverrideScope(AppLanguage? previous) { _previous = previous; }
        public void Dispose() => _languageOverride.Value = _previous;
    }
}
