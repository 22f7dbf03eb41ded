// Stand-in for RemoteConfigurationService of the maker's Plugin.Sdk, which can't be had here: the
// settings live in a JSON file, read on first use and again each time the file changes on disk.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Plugin.Sdk.Services
{
	public abstract class RemoteConfigurationService<T> where T : class
	{
		// On Linux a watcher that nothing holds is collected and stops; the callers keep only the
		// settings, so running watchers are held here for the life of the process.
		private static readonly List<FileSystemWatcher> Watchers = new List<FileSystemWatcher>();
		private readonly string _folder;
		private readonly Subject<T> _changed = new Subject<T>();
		private readonly object _gate = new object();
		private string _text;
		private T _current;

		protected RemoteConfigurationService(string folder) {
			_folder = folder;
		}

		protected abstract string ConfigFileName { get; }

		protected abstract T GetDefaultConfig();

		/// <summary>
		/// The settings read anew each time the file changes on disk
		/// </summary>
		public IObservable<T> Changed => _changed.AsObservable();

		/// <summary>
		/// The current settings; a missing file is written with the defaults first
		/// </summary>
		public T Get() {
			lock(_gate) {
				if(_current == null) {
					if(!File.Exists(FilePath)) {
						Directory.CreateDirectory(_folder);
						File.WriteAllText(FilePath, JsonConvert.SerializeObject(GetDefaultConfig(), Formatting.Indented));
					}
					_text = File.ReadAllText(FilePath);
					_current = JsonConvert.DeserializeObject<T>(_text);
					var watcher = new FileSystemWatcher(_folder, ConfigFileName);
					watcher.Changed += OnFileEvent;
					watcher.Created += OnFileEvent;
					watcher.Renamed += OnFileEvent;
					watcher.EnableRaisingEvents = true;
					lock(Watchers)
						Watchers.Add(watcher);
				}
				return _current;
			}
		}

		private string FilePath => Path.Combine(_folder, ConfigFileName);

		private void OnFileEvent(object sender, FileSystemEventArgs e) {
			lock(_gate) {
				try {
					var text = File.ReadAllText(FilePath);
					var config = JsonConvert.DeserializeObject<T>(text);
					// The same text again is no change; an empty file is a write not finished yet.
					if(text == _text || config == null)
						return;
					_text = text;
					_current = config;
				}
				catch(Exception) {
					// Not readable yet: the event of the finished write reads it.
					return;
				}
				_changed.OnNext(_current);
			}
		}
	}
}
