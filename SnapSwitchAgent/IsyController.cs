/*
 * Wraps a home-automation server's HTTP interface. It downloads devices, scenes and programs as
 * XML, turns each element into a model object kept in alphabetically ordered observable
 * collections, and sends commands as REST paths. Setting ConnectionSettings builds the WebClients
 * that every request relies on; when there is no host they stay null, and the load methods then
 * return false or null. Requests take turns through the shared isActive flag, which OnStatus sets
 * and clears around each download. A favorites collection mirrors an address list persisted in
 * isolated storage, and web and parse failures are reported through the Error event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace SnapSwitch
{
	/// <summary>
	/// Provides a simple interface to the UDI Web Server, exposing basic Insteon control functionality
	/// and model objects that can be used as a binding source for a list.
	/// </summary>
	/// <remarks>
	///	Information on the UDI Web Server REST API: http://www.universal-devices.com/residential/manuals
	///	Device types: http://www.universal-devices.com/residential/developers
	///	OnOff values: http://www.insteon.net/pdf/INSTEON_Command_Tables_20070816.pdf
	/// </remarks>
	public class IsyController : ModelBase
	{
		// To preserve existing favorites when the format changes, the file name is constant
		private const string FavoritesFileName = "favorites.settings";
		/// <summary>
		/// Source of scheme, host, port and credentials; SoapRequestUri reads it on every call, so
		/// it must be set before any SOAP query runs.
		/// </summary>
		private IsyConnectionSettings connectionSettings;
		/// <summary>
		/// Carries every REST download and lends its credentials to the raw SOAP requests; it is
		/// null when no host is configured, which makes both update methods return early.
		/// </summary>
		private WebClient webClient;
		/// <summary>
		/// Has the same base address and credentials as webClient; only GetFirmwareVersionAsync
		/// uses it.
		/// </summary>
		private WebClient configWebClient;

		public ObservableCollection<IsyNode> Favorites
		{
			get { return favorites; }
		}
		/// <summary>
		/// Keeps favoriteAddresses in step with favorites and persists it when something changed.
		/// Removals drop an address, and additions append one unless it is already stored. A move
		/// rebuilds the whole list from the current collection order, so the saved order follows
		/// the UI; moving the third favorite to first rewrites all addresses in that new order.
		/// </summary>
		private void HandleFavoritesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			bool changed = false;
			if (e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Reset)
			{
				foreach (IsyNode node in e.OldItems)
				{
					int index = favoriteAddresses.IndexOf(node.Address);
					if (index >= 0)
					{
						favoriteAddresses.RemoveAt(index);
						changed = true;
					}
				}
			}
			if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Reset)
			{
				foreach (IsyNode node in e.NewItems)
				{
					// The duplicate guard means two favorite objects sharing one address leave a
					// single stored entry.
					if (!favoriteAddresses.Contains(node.Address))
					{
						favoriteAddresses.Add(node.Address);
						changed = true;
					}
				}
			}
			if (e.Action == NotifyCollectionChangedAction.Move)
			{
				favoriteAddresses.Clear();
				favoriteAddresses.AddRange(favorites.Select(f => f.Address));
				changed = true;
			}
			// The save task is started but not awaited, so the handler returns before the file is
			// written.
			if (changed)
				SaveFavoriteAddresses();
		}
		/// <summary>
		/// Takes a snapshot of the list on the calling thread before switching to a background
		/// task, so the write works on a fixed set of addresses. The file is recreated each time as
		/// an Int32 count followed by each address as a length-prefixed BinaryWriter string; for
		/// two favorites that is 2, then the two strings.
		/// </summary>
		private async Task SaveFavoriteAddresses()
		{
			string[] favoriteAddressArray = favoriteAddresses.ToArray();
			await TaskEx.Run(() =>
			{
				using (IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication())
				using (IsolatedStorageFileStream isolatedStorageFileStream = isolatedStorageFile.CreateFile(FavoritesFileName))
				using (BinaryWriter writer = new BinaryWriter(isolatedStorageFileStream))
				{
					writer.Write(favoriteAddressArray.Length);
					for (int i = 0; i < favoriteAddressArray.Length; i++)
					{
						writer.Write(favoriteAddressArray[i]);
					}
				}
			});
		}
		/// <summary>
		/// Reads back the format that SaveFavoriteAddresses writes (a count, then that many
		/// strings) on a background task, and yields an empty array when no file exists. The list
		/// is filled only after the await; creating it here is what marks favorites as loaded for
		/// the lazy null checks in both update methods.
		/// </summary>
		private async Task LoadFavoriteAddresses()
		{
			string[] favoriteAddressArray = null;
			await TaskEx.Run(() =>
			{
				using (IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication())
				{
					if (isolatedStorageFile.FileExists(FavoritesFileName))
					{
						using (IsolatedStorageFileStream isolatedStorageFileStream = isolatedStorageFile.OpenFile(FavoritesFileName, FileMode.Open))
						using (BinaryReader reader = new BinaryReader(isolatedStorageFileStream))
						{
							int count = reader.ReadInt32();
							favoriteAddressArray = new string[count];
							for (int i = 0; i < count; i++)
							{
								favoriteAddressArray[i] = reader.ReadString();
							}
						}
					}
					else
					{
						favoriteAddressArray = new string[0];
					}
				}
			});
			if (favoriteAddresses == null)
				favoriteAddresses = new List<string>();
			else
				favoriteAddresses.Clear();
			favoriteAddresses.AddRange(favoriteAddressArray);
		}
		/// <summary>
		/// Builds the SOAP endpoint with the same default-port rule as the REST base address. HTTP
		/// on DefaultPort gives the scheme, the host and "/services" with no port part, whereas
		/// port 8080 inserts ":8080" after the host.
		/// </summary>
		private string SoapRequestUri
		{
			get
			{
				bool standardPort = (!connectionSettings.UseHttps && connectionSettings.Port == IsyConnectionSettings.DefaultPort) || (connectionSettings.UseHttps && connectionSettings.Port == IsyConnectionSettings.DefaultHttpsPort);
				return string.Format("{0}://{1}{2}/services",
					connectionSettings.UseHttps ? "https" : "http",
					connectionSettings.Host,
					standardPort ? string.Empty : ":" + connectionSettings.Port);
			}
		}

		/// <summary>
		/// Posts a DeviceSpecific SOAP envelope carrying the G_SP command with the scene address as
		/// its option, then hands every SP descendant of the reply to the scene's
		/// UpdateMemberProfile. A raw HttpWebRequest is used, so credentials are copied from
		/// webClient. Web failures go to OnConnectionFailed, unparsable replies to ParseError, and
		/// failures while applying profiles to DataError.
		/// </summary>
		private async Task GetSceneProfilesAsync(IsyScene scene)
		{
			// Waits while another request holds the busy flag; the OnStatus(true) call below
			// claims it again.
			while (isActive)
				await TaskEx.Yield();
			string uri = SoapRequestUri;
			string text = "<s:Envelope><s:Body>\r\n  <u:DeviceSpecific xmlns:u=\"urn:udi-com:service:X_Insteon_Lighting_Service:1\">\r\n    <command>G_SP</command>\r\n    <node>none</node>\r\n    <option>" + scene.Address + "</option>\r\n    <flag>0</flag>\r\n    <CDATA></CDATA>\r\n  </u:DeviceSpecific>\r\n</s:Body></s:Envelope>";
			// Text form of the request, kept only for error reports; the actual body is sent
			// separately below.
			string request = "POST " + uri + "\n\n" + text;
			try
			{
				OnStatus(true, "Querying " + scene.Name + " details...");
				HttpWebRequest requestObject = (HttpWebRequest)HttpWebRequest.Create(uri);
				requestObject.Credentials = webClient.Credentials;
				requestObject.Method = "POST";
				requestObject.ContentType = "text/xml";
				byte[] requestBytes = Encoding.UTF8.GetBytes(text);
				Stream requestBody = await requestObject.GetRequestStreamAsync();
				requestBody.Write(requestBytes, 0, requestBytes.Length);
				// Closing the request stream completes the body before the response is requested.
				requestBody.Close();
				string data;
				using (var webResponse = await requestObject.GetResponseAsync())
				{
					data = await new StreamReader(webResponse.GetResponseStream()).ReadToEndAsync();
				}
				// Clears the busy flag as soon as the body has been read, because the parsing
				// below does no network work.
				OnStatus(false);

				XElement responseElement;
				try
				{
					responseElement = XElement.Parse(data);
				}
				catch (Exception exception)
				{
					OnError(IsyError.ParseError, request, data, exception);
					return;
				}
				try
				{
					foreach (var profileElement in responseElement.Descendants("SP"))
					{
						scene.UpdateMemberProfile(profileElement);
					}
				}
				catch (Exception exception)
				{
					OnError(IsyError.DataError, request, responseElement.ToString(), exception);
				}
			}
			catch (WebException wex)
			{
				OnConnectionFailed(request, wex);
			}
			catch (TaskCanceledException)
			{
			}
		}
		/// <summary>
		/// Asks for a sensor-actuator's mode with a SOAP DB command whose IDB block targets the
		/// device address, then passes the whole parsed reply to UpdateFromStatus. This method has
		/// no DataError path of its own, so an exception from UpdateFromStatus escapes to the
		/// caller, where UpdateNodeAsync reports it as DataError.
		/// </summary>
		private async Task GetActuatorModeAsync(IsySensorActuator sensorActuator)
		{
			while (isActive)
				await TaskEx.Yield();
			string uri = SoapRequestUri;
			string text = "<s:Envelope><s:Body>\r\n  <u:DeviceSpecific xmlns:u=\"urn:udi-com:service:X_Insteon_Lighting_Service:1\">\r\n    <command>DB</command>\r\n    <node>" + sensorActuator.Address + "</node>\r\n    <option></option>\r\n    <flag>48</flag>\r\n    <CDATA><IDB>\r\n      <op>3</op>\r\n      <cmd1>31</cmd1>\r\n      <cmd2>0</cmd2>\r\n      <flags>0</flags>\r\n    </IDB></CDATA>\r\n  </u:DeviceSpecific>\r\n</s:Body></s:Envelope>";
			string request = "POST " + uri + "\n\n" + text;
			try
			{
				OnStatus(true, "Querying " + sensorActuator.Name + " details...");
				HttpWebRequest requestObject = (HttpWebRequest)HttpWebRequest.Create(uri);
				requestObject.Credentials = webClient.Credentials;
				requestObject.Method = "POST";
				requestObject.ContentType = "text/xml";
				byte[] requestBytes = Encoding.UTF8.GetBytes(text);
				Stream requestBody = await requestObject.GetRequestStreamAsync();
				requestBody.Write(requestBytes, 0, requestBytes.Length);
				requestBody.Close();
				string data;
				using (var webResponse = await requestObject.GetResponseAsync())
				{
					data = await new StreamReader(webResponse.GetResponseStream()).ReadToEndAsync();
				}
				OnStatus(false);

				XElement responseElement;
				try
				{
					responseElement = XElement.Parse(data);
				}
				catch (Exception exception)
				{
					OnError(IsyError.ParseError, request, data, exception);
					return;
				}

				sensorActuator.UpdateFromStatus(responseElement);
			}
			catch (WebException wex)
			{
				OnConnectionFailed(request, wex);
			}
			catch (TaskCanceledException)
			{
			}
		}
		/// <summary>
		/// Fetches the REST record for the device's ActuatorAddress rather than its Address, then
		/// applies the node element through the UpdateFromStatus overload that takes the extra
		/// argument 2. A reply without a node element changes nothing.
		/// </summary>
		private async Task GetActuatorStatusAsync(IsySensorActuator sensorActuator)
		{
			string request = null;
			while (isActive)
				await TaskEx.Yield();
			try
			{
				OnStatus(true, "Querying " + sensorActuator.Name + " details...");
				request = "GET " + webClient.BaseAddress + "nodes/" + sensorActuator.ActuatorAddress;
				string data = await webClient.DownloadStringTaskAsync("nodes/" + sensorActuator.ActuatorAddress);
				OnStatus(false);

				XElement responseElement;
				try
				{
					responseElement = XElement.Parse(data);
				}
				catch (Exception exception)
				{
					OnError(IsyError.ParseError, request, data, exception);
					return;
				}
				var nodeInfo = responseElement.Element("node");
				if (nodeInfo != null)
				{
					sensorActuator.UpdateFromStatus(nodeInfo, 2);
				}
			}
			catch (WebException wex)
			{
				OnConnectionFailed(request, wex);
			}
			catch (TaskCanceledException)
			{
			}
		}

		/// <summary>
		/// Loads all devices and scenes from the UDI Web Server.
		/// </summary>
		/// <returns>false if there was an error that prevented the operation from completing</returns>
		public async Task<bool> UpdateAllNodesAsync()
		{
			// A missing client returns false without raising Error, whereas the connectivity check
			// below does raise NetworkNotAvailable.
			if (webClient == null)
				return false;
			if (!CheckForNetworkConnectivity())
				return false;
			while (isActive)
				await TaskEx.Yield();
			string request = "GET " + webClient.BaseAddress + "nodes";
			try
			{
				OnStatus(true, "Downloading devices and scenes...");
				// The nodes download starts before favorites are loaded, so reading the file
				// overlaps the network wait. AddToNodeCollection needs favoriteAddresses to be
				// non-null before any node is added.
				var downloadTask = webClient.DownloadStringTaskAsync("nodes");
				// Fire-and-forget on configWebClient, because a WebClient cannot run a second request
				// while the nodes download is still pending on webClient. If it fails,
				// FirmwareVersion stays null and the next full load tries again.
				if (FirmwareVersion == null)
				{
					GetFirmwareVersionAsync();
				}
				if (favoriteAddresses == null)
				{
					await LoadFavoriteAddresses();
				}
				string data = await downloadTask;
				OnStatus(false);

				// Programs are fetched when the settings ask for them, or when any saved favorite
				// has a 4-character address, the length that IsProgramAddress tests. This lets a
				// favorite that may be a program be restored.
				bool loadPrograms = connectionSettings.IncludePrograms || favoriteAddresses.Any(a => a.Length == 4);

				string programsRequest = "GET " + webClient.BaseAddress + "programs?subfolders=true";
				string programsData = null;
				if (loadPrograms)
				{
					OnStatus(true, "Downloading programs...");
					programsData = await webClient.DownloadStringTaskAsync("programs?subfolders=true");
					OnStatus(false);
				}

				// Replace devices list with all devices plus scenes
				devices.Clear();
				// These clears run only after both downloads have succeeded, so a failed download
				// keeps the previous lists; a later parse or data error leaves them empty or
				// partly filled.
				scenes.Clear();
				programs.Clear();
				// The handler is detached while clearing, so the stored address list survives the
				// reload and re-creates favorites as nodes are added back.
				favorites.CollectionChanged -= HandleFavoritesCollectionChanged;
				favorites.Clear();
				favorites.CollectionChanged += HandleFavoritesCollectionChanged;

				XElement nodesElement;
				try
				{
					nodesElement = XElement.Parse(data);
				}
				catch (Exception exception)
				{
					OnError(IsyError.ParseError, request, data, exception);
					return false;
				}
				XElement programsElement = null;
				if (loadPrograms)
				{
					try
					{
						programsElement = XElement.Parse(programsData);
					}
					catch (Exception exception)
					{
						OnError(IsyError.ParseError, programsRequest, programsData, exception);
						return false;
					}
				}
				try
				{
					// Devices are handled first because CreateOrUpdateScene resolves member links
					// against the devices list and fetches only the members it does not yet know.
					foreach (var deviceElement in nodesElement.Elements("node"))
					{
						// Insert or update into devices list
						CreateOrUpdateDevice(deviceElement);
					}
					foreach (var sceneElement in nodesElement.Elements("group"))
					{
						// Insert or update into scenes list
						await CreateOrUpdateScene(sceneElement);
					}
				}
				catch (Exception exception)
				{
					OnError(IsyError.DataError, request, nodesElement.ToString(), exception);
					return false;
				}
				if (loadPrograms)
				{
					try
					{
						foreach (var programElement in programsElement.Elements("program"))
						{
							// Only entries whose folder attribute is exactly "false" become
							// programs, so folders and entries without the attribute are both
							// skipped.
							string isFolder = (string)programElement.Attribute("folder");
							if (isFolder == "false")
								CreateOrUpdateProgram(programElement);
						}
					}
					catch (Exception exception)
					{
						OnError(IsyError.DataError, request, programsElement.ToString(), exception);
						return false;
					}
				}
				// Loaded fires only after a complete refresh; every failure path returns false
				// without raising it.
				OnLoaded();
				return true;
			}
			catch (WebException wex)
			{
				OnConnectionFailed(request, wex);
				return false;
			}
			catch (TaskCanceledException)
			{
				return false;
			}
		}
		/// <summary>
		/// Loads a specified device or scene from the UDI Web Server.
		/// </summary>
		/// <remarks>
		/// If the node cannot be found on the server, it will still exist locally
		/// with the same <see cref="IsyNode.Name"/> but an empty <see cref="IsyNode.Address"/>.
		/// </remarks>
		public async Task<bool> UpdateNodeAsync(IsyNode node, bool queryDeviceFirst)
		{
			// True only when the refresh resolved to this same object; a null from any failure
			// gives false.
			var updatedNode = await UpdateNodeAsync(node.Address, node.Name, queryDeviceFirst);
			return updatedNode == node;
		}
		/// <summary>
		/// Refreshes one node and infers its kind from the address shape: programs come from
		/// programs/address, scenes from nodes/address with members, and anything else from
		/// nodes/address. With queryDeviceFirst, a device is first asked via query/address, and
		/// that reply body is discarded. Returns the collection's existing object when the address
		/// is known, or null on connectivity, web, parse or cancellation failures.
		/// </summary>
		public async Task<IsyNode> UpdateNodeAsync(string address, string name, bool queryDeviceFirst)
		{
			// Null and empty addresses both throw, because the shape tests below need real
			// characters.
			if (string.IsNullOrEmpty(address))
				throw new ArgumentNullException("address");
			if (webClient == null)
				return null;
			if (!CheckForNetworkConnectivity())
				return null;
			while (isActive)
				await TaskEx.Yield();
			IsyNode node = null;
			// For example, "0012" is a program, "1A2B" and "12345" are scenes, and an address of
			// any other length is treated as a device.
			bool isScene = IsSceneAddress(address);
			bool isProgram = IsProgramAddress(address);
			string request = null;
			try
			{
				OnStatus(true, "Querying " + (name ?? address) + " ...");
				if (queryDeviceFirst && !isScene && !isProgram)
				{
					request = "GET " + webClient.BaseAddress + "query/" + address;
					await webClient.DownloadStringTaskAsync("query/" + address);
				}
				string uriPart = isProgram ? "programs/" : "nodes/";
				string memberList = isScene ? "?members=true" : string.Empty;
				request = "GET " + webClient.BaseAddress + uriPart + address + memberList;
				var downloadTask = webClient.DownloadStringTaskAsync(uriPart + address + memberList);
				// The first node load of a session reads favorites from storage while the download
				// runs.
				if (favoriteAddresses == null)
				{
					await LoadFavoriteAddresses();
				}
				string data = await downloadTask;
				OnStatus(false);

				XElement responseElement;
				try
				{
					responseElement = XElement.Parse(data);
				}
				catch (Exception exception)
				{
					OnError(IsyError.ParseError, request, data, exception);
					return null;
				}
				try
				{
					if (isScene)
					{
						XElement sceneElement = responseElement.Element("group");
						if (sceneElement == null)
							throw new XmlException("Element not found: nodeInfo/group");
						IsyScene scene = await CreateOrUpdateScene(sceneElement);
						node = scene;
						// Profiles are fetched only after the scene is in the list; this call
						// proceeds because OnStatus(false) above has already released the busy
						// flag.
						await GetSceneProfilesAsync(scene);
					}
					else if (isProgram)
					{
						XElement programElement = responseElement.Element("program");
						if (programElement == null)
							throw new XmlException("Element not found: programs/program");
						node = CreateOrUpdateProgram(programElement);
					}
					else
					{
						XElement nodeInfo = responseElement.Element("node");
						if (nodeInfo == null)
							throw new XmlException("Element not found: nodeInfo/node");
						IsyDevice device = CreateOrUpdateDevice(nodeInfo);
						node = device;

						// If scene mode, update the momentary state of the node
						var sensor = device as IsySensorActuator;
						if (sensor != null)
						{
							await GetActuatorModeAsync(sensor);
							// Only Latching and MomentaryA modes get the follow-up status read;
							// other modes keep what UpdateFromStatus set from the node record.
							if (sensor.Mode == SensorActuatorMode.Latching || sensor.Mode == SensorActuatorMode.MomentaryA)
								await GetActuatorStatusAsync(sensor);
						}
					}
				}
				catch (Exception exception)
				{
					// Whatever node was built before the failure is still returned below.
					OnError(IsyError.DataError, request, responseElement.ToString(), exception);
				}
				return node;
			}
			catch (WebException wex)
			{
				OnConnectionFailed(request, wex);
				return null;
			}
			catch (NotSupportedException)
			{
				// Breaks into an attached debugger if there is one; otherwise this simply returns
				// null.
				if (System.Diagnostics.Debugger.IsAttached)
					System.Diagnostics.Debugger.Break();
				return null;
			}
			catch (TaskCanceledException)
			{
				return null;
			}
		}

		/// <summary>
		/// Inserts a node before the first entry whose name compares greater or equal under
		/// String.Compare, which keeps the collection sorted; adding "Den" to [Attic, Kitchen]
		/// stops at Kitchen and gives [Attic, Den, Kitchen]. An item the collection already
		/// contains keeps its position even if its name changed. A favorite's address is matched
		/// and inserted into favorites the same way; the handler then finds that address already
		/// stored and saves nothing.
		/// </summary>
		private void AddToNodeCollection<T>(ObservableCollection<T> nodeCollection, T node)
			where T : IsyNode
		{
			// Add to containing list (duplicates are ignored, following the most recent load)
			if (!nodeCollection.Contains(node))
			{
				// Store in proper alphabetical order.
				int index;
				for (index = 0; index < nodeCollection.Count; index++)
				{
					if (String.Compare(node.Name, nodeCollection[index].Name) <= 0)
						break;
				}
				nodeCollection.Insert(index, node);

				// Add to favorites list if specified in the loaded data
				if (favoriteAddresses.Contains(node.Address))
				{
					for (index = 0; index < favorites.Count; index++)
					{
						if (String.Compare(node.Name, favorites[index].Name) <= 0)
							break;
					}
					favorites.Insert(index, node);
				}
			}
		}
		/// <summary>
		/// Turns a node element into a typed device, or records its address as hidden. Only
		/// elements whose flag has bit 0x80 set and whose type code maps through GetDeviceType
		/// qualify, so flag 132 (0x84) passes while flag 4 does not, and disabled elements are
		/// skipped. A missing flag attribute makes the uint cast throw, which callers report as
		/// DataError. Returns null for every skipped element.
		/// </summary>
		private IsyDevice CreateOrUpdateDevice(XElement deviceElement)
		{
			IsyDevice device = null;
			string address = (string)deviceElement.Element("address");
			if (string.IsNullOrEmpty(address))
				return null;
			Type deviceType = null;
			string typeCode = (string)deviceElement.Element("type");
			uint flags = (uint)deviceElement.Attribute("flag");
			bool isRoot = (flags & 0x80) != 0;	// hardware connection at various branches of family tree

			// Don't want people seeing all the leaf devices on hub devices here
			if (isRoot && !string.IsNullOrEmpty(typeCode))
				deviceType = GetDeviceType(typeCode);

			string enabledValue = (string)deviceElement.Element("enabled");
			if (deviceType != null && (enabledValue != "false" || deviceType == typeof(IsyProgram)))
			{
				// SingleOrDefault throws if two devices share this address, and that surfaces as
				// DataError in the callers.
				device = devices.SingleOrDefault(d => d.Address == address);
				if (device != null && device.GetType() != deviceType)
				{
					devices.Remove(device);	// Protocol changed for device (unknown/non-switched sensor)
					device = null;
				}
				if (device == null)
					device = (IsyDevice)Activator.CreateInstance(deviceType, address);

				device.DeviceTypeCode = typeCode;
				device.UpdateFromStatus(deviceElement);

				// Insert or update into devices list
				AddToNodeCollection(devices, device);
			}
			else if (!hiddenAddresses.Contains(address))
			{
				hiddenAddresses.Add(address);
			}
			return device;
		}
		/// <summary>
		/// Accepts a group element only if it has an address, has flag bit 4 set and has bit 8
		/// clear, so flag 4 is kept and flag 12 is not. Each member link missing from devices and
		/// not hidden is loaded through UpdateNodeAsync first, which may recurse into further
		/// scenes and raise its own errors. The scene's status update then resolves its members
		/// against the devices list.
		/// </summary>
		private async Task<IsyScene> CreateOrUpdateScene(XElement sceneElement)
		{
			IsyScene scene = null;
			string address = (string)sceneElement.Element("address");
			int flags = (int)sceneElement.Attribute("flag");
			if (!string.IsNullOrEmpty(address) && (flags & 4) != 0 && (flags & 8) == 0)	// hardware scene, shown without hidden
			{
				scene = scenes.SingleOrDefault(s => s.Address == address);
				if (scene == null)
					scene = new IsyScene(address);

				var membersElement = sceneElement.Element("members");
				if (membersElement != null)
				{
					foreach (var linkElement in membersElement.Elements("link"))
					{
						string linkAddress = linkElement.Value;
						IsyNode linkNode = devices.FirstOrDefault(d => d.Address == linkAddress);
						if (linkNode == null && !hiddenAddresses.Contains(linkAddress))
							linkNode = await UpdateNodeAsync(linkAddress, null, false);
					}
				}
				scene.UpdateFromStatus(sceneElement, devices);

				// Insert or update into scene list
				AddToNodeCollection(scenes, scene);
			}

			return scene;
		}
		/// <summary>
		/// Programs are keyed by their id attribute rather than an address element; an element
		/// without an id yields null.
		/// </summary>
		private IsyProgram CreateOrUpdateProgram(XElement programElement)
		{
			IsyProgram program = null;
			string address = (string)programElement.Attribute("id");
			if (!string.IsNullOrEmpty(address))
			{
				program = this.programs.SingleOrDefault(p => p.Address == address);
				if (program == null)
					program = new IsyProgram(address);

				program.UpdateFromStatus(programElement);

				// Insert or update into program list
				AddToNodeCollection(this.programs, program);
			}

			return program;
		}

		/// <summary>
		/// Parses the integer before the first dot of the type code as a category and maps it to a
		/// model class, so a prefix equal to SWITCHED_LIGHT_CONTROL yields IsySwitch. A code with
		/// no dot, a leading dot, a non-numeric prefix, an excluded category or any unlisted
		/// category yields null, which hides the device.
		/// </summary>
		private static Type GetDeviceType(string typeCode)
		{
			int pos = typeCode.IndexOf('.');
			int categoryId;
			if (pos > 0 && Int32.TryParse(typeCode.Substring(0, pos), out categoryId))
			{
				switch ((IsyDeviceCategory)categoryId)
				{
					case IsyDeviceCategory.NETWORK_BRIDGE:
					case IsyDeviceCategory.IRRIGATION_CONTROL:
					case IsyDeviceCategory.POOL_CONTROL:
						return null;

					case IsyDeviceCategory.DIM_LIGHT_CONTROL:
						return typeof(IsyDimmer);
					case IsyDeviceCategory.SWITCHED_LIGHT_CONTROL:
						return typeof(IsySwitch);
					case IsyDeviceCategory.CLIMATE_CONTROL:
						return typeof(IsyThermostat);
					case IsyDeviceCategory.SENSOR_ACTUATOR:
						return typeof(IsySensorActuator);
					case IsyDeviceCategory.X10:
						return typeof(IsyBasicSwitch);
				}
			}

			return null;
		}

		/// <summary>
		/// Sends a command to the specified node.
		/// </summary>
		public async Task<bool> SendNodeCommandAsync(IsyNode node, params string[] command)
		{
			// Uses the node's own address; the overload below changes the node's state only after
			// the server accepts the command.
			return await SendNodeCommandAsync(node.Address, node, command);
		}
		/// <summary>
		/// Sends a command to the specified node identified by address.
		/// </summary>
		/// <param name="command">An <see cref="IsyCommand"/>-style path.</param>
		/// <returns>false if there was an error and the node might be out of sync with the UDI server
		/// or if no connection to the server is available; true if the command was sent successfully</returns>
		/// <remarks>
		/// The command strings supported are defined as the first parameter of
		/// <see cref="IsyNode.UpdateForCommand"/>.
		/// </remarks>
		public async Task<bool> SendNodeCommandAsync(string address, IsyNode node, params string[] command)
		{
			if (address == null)
				throw new ArgumentNullException("address");
			if (node == null)
				throw new ArgumentNullException("node");

			if (!CheckForNetworkConnectivity())
				return false;
			while (isActive)
				await TaskEx.Yield();
			// The parts become a URL path: address "1A2B" with parts "cmd" and "value" gives
			// nodes/1A2B/cmd/value, while a program address switches the prefix to programs/.
			string commandPath = string.Join("/", command);
			bool targetIsProgram = IsProgramAddress(address);
			string uriPart = targetIsProgram ? "programs/" : "nodes/";
			string uri = uriPart + address + "/" + commandPath;
			string request = null;
			try
			{
				// The status text drops the first path part and turns the remaining slashes into
				// spaces, so "cmd/value/5" shows as "value 5"; a path with no slash is shown whole
				// because IndexOf returns -1.
				string commandName = commandPath.Substring(commandPath.IndexOf('/') + 1).Replace('/', ' ');
				OnStatus(true, "Sending " + commandName + " to " + node.Name + " ...");
				await webClient.DownloadStringTaskAsync(uri);
				OnStatus(false);
			}
			catch (WebException wex)
			{
				// The request text is built only here for the error report, with the device type
				// code appended when the node is a device.
				request = "GET " + webClient.BaseAddress + uri;
				IsyDevice device = node as IsyDevice;
				if (device != null)
					request += "\nDevice type: " + device.DeviceTypeCode;
				OnConnectionFailed(request, wex);
				return false;
			}
			catch (NotSupportedException)
			{
				if (System.Diagnostics.Debugger.IsAttached)
					System.Diagnostics.Debugger.Break();
				return false;
			}
			catch (TaskCanceledException)
			{
				return false;
			}
			// Runs only after a successful send, so a failed send leaves the node's local state
			// unchanged.
			node.UpdateForCommand(command);
			return true;
		}

		private static bool IsProgramAddress(string address)
		{
			// Can't tell if it's a program for sure unless we (time-consumingly) download and parse the
			// folder list, but 4-character addresses that start with 0 are, so far, always programs.
			return address.Length == 4 && address.StartsWith("0");
		}
		/// <summary>
		/// Four-character addresses that fail the program test are treated as scenes as well.
		/// </summary>
		private static bool IsSceneAddress(string address)
		{
			// Can't tell if it's a scene for sure unless we (time-consumingly) download and parse the
			// folder list, but 5-character addresses are, so far, always scenes.
			return address.Length == 5 || (address.Length == 4 && !IsProgramAddress(address));
		}
		/// <summary>
		/// Gets the version number of the UDI Web Server firmware.
		/// </summary>
		public Version FirmwareVersion
		{
			// Stays null until GetFirmwareVersionAsync reads a parseable app_version, and
			// UpdateAllNodesAsync retries that read while it is null.
			get; private set;
		}

		public IsyConnectionSettings ConnectionSettings
		{
			get { return connectionSettings; }
			set
			{
				connectionSettings = value;
				// Settings without a host get no clients, as null settings do, so the pages can
				// send the user to the settings page.
				if (connectionSettings != null && !string.IsNullOrEmpty(connectionSettings.Host))
				{
					// Same default-port rule as SoapRequestUri, but the base ends in /rest/, so
					// relative paths such as nodes and programs resolve beneath it.
					bool standardPort = (!value.UseHttps && value.Port == IsyConnectionSettings.DefaultPort) || (value.UseHttps && value.Port == IsyConnectionSettings.DefaultHttpsPort);
					string baseAddress = string.Format("{0}://{1}{2}/rest/",
						value.UseHttps ? "https" : "http", value.Host, standardPort ? string.Empty : ":" + value.Port);
					NetworkCredential credentials = new NetworkCredential(connectionSettings.Username, connectionSettings.Password);
					// Both clients are replaced on every assignment, even when the settings are
					// unchanged.
					webClient = new WebClient() { BaseAddress = baseAddress, Credentials = credentials };
					configWebClient = new WebClient() { BaseAddress = baseAddress, Credentials = credentials };
				}
				else
				{
					webClient = null;
					configWebClient = null;
				}
				RaisePropertyChanged("ConnectionSettings");
			}
		}

		private EventHandler<IsyErrorEventArgs> error;
		public event EventHandler<IsyErrorEventArgs> Error
		{
			add { error += value; }
			remove { error -= value; }
		}
		private void OnError(IsyError error, string request, string response, Exception ex)
		{
			// The delegate is copied before the null check, so a handler removed between the test
			// and the call cannot leave a null to invoke.
			EventHandler<IsyErrorEventArgs> handler = this.error;
			if (handler != null)
			{
				handler(this, new IsyErrorEventArgs(error, request, response, ex));
			}
		}

		private EventHandler<IsyStatusEventArgs> status;
		public event EventHandler<IsyStatusEventArgs> Status
		{
			add { status += value; }
			remove { status -= value; }
		}
		/// <summary>
		/// Besides notifying listeners, this is the only writer of isActive: passing true makes the
		/// other request methods yield until a later OnStatus(false).
		/// </summary>
		private void OnStatus(bool isActive, string message = null)
		{
			EventHandler<IsyStatusEventArgs> handler = this.status;
			if (handler != null)
			{
				handler(this, new IsyStatusEventArgs(isActive, message));
			}
			this.isActive = isActive;
		}

		private EventHandler loaded;
		public event EventHandler Loaded
		{
			add { loaded += value; }
			remove { loaded -= value; }
		}
		private void OnLoaded()
		{
			EventHandler handler = this.loaded;
			if (handler != null)
			{
				handler(this, new EventArgs());
			}
		}
		private bool isActive;

		private ObservableCollection<IsyDevice> devices;
		private ObservableCollection<IsyScene> scenes;
		private ObservableCollection<IsyProgram> programs;
		private ObservableCollection<IsyNode> favorites;
		/// <summary>
		/// Null until first loaded from storage; this null state is what triggers
		/// LoadFavoriteAddresses in both update methods.
		/// </summary>
		private List<string> favoriteAddresses;
		/// <summary>
		/// Addresses of nodes skipped as unsupported, disabled or non-root. The list is never
		/// cleared, so those nodes stay hidden across reloads and are not fetched as scene members.
		/// </summary>
		private List<string> hiddenAddresses;

		public IsyController()
		{
			devices = new ObservableCollection<IsyDevice>();
			scenes = new ObservableCollection<IsyScene>();
			programs = new ObservableCollection<IsyProgram>();
			favorites = new ObservableCollection<IsyNode>();
			favorites.CollectionChanged += HandleFavoritesCollectionChanged;
			// favoriteAddresses is left null here, so the first node load reads it from storage.
			hiddenAddresses = new List<string>();
		}

		public ObservableCollection<IsyDevice> Devices
		{
			get { return devices; }
		}
		public ObservableCollection<IsyScene> Scenes
		{
			get { return scenes; }
		}
		public ObservableCollection<IsyProgram> Programs
		{
			get { return programs; }
		}

		private bool CheckForNetworkConnectivity()
		{
			// Raises NetworkNotAvailable with no request or response text when no interface is
			// available.
			if (!NetworkInterface.GetIsNetworkAvailable())
			{
				OnError(IsyError.NetworkNotAvailable, null, null, null);
				return false;
			}
			return true;
		}
		/// <summary>
		/// Runs as async void, so callers cannot await it, and failures of the caught types leave
		/// FirmwareVersion unchanged. It reads the first app_version descendant of the config reply
		/// and keeps it only if Version.TryParse accepts it; "4.2.18" parses, while an empty value
		/// does not.
		/// </summary>
		private async void GetFirmwareVersionAsync()
		{
			// Don't let this wait longer than the service request
			try
			{
				string data = await configWebClient.DownloadStringTaskAsync("config");
				using (var reader = XmlReader.Create(new StringReader(data)))
				{
					if (reader.ReadToDescendant("app_version"))
					{
						string version = reader.ReadElementContentAsString();
						Version versionNumber;
						if (Version.TryParse(version, out versionNumber))
							FirmwareVersion = versionNumber;
					}
				}
			}
			catch (WebException)
			{
			}
			catch (System.Security.SecurityException)
			{
			}
			catch (NotSupportedException)
			{
			}
			catch (XmlException)
			{
			}
			catch (TaskCanceledException)
			{
			}
		}

		/// <summary>
		/// Sorts a WebException into one of three errors. No response or no headers gives
		/// ConnectionFailed, 401 gives BadCredentials, and anything else gives ErrorResponse, whose
		/// text is the numeric and named status plus any body; a 404 with body "x" yields "404
		/// NotFound", then "x" on the next line. Being async void, it can return to its caller
		/// before the body is read and the event raised.
		/// </summary>
		private async void OnConnectionFailed(string request, WebException wex)
		{
			OnStatus(false);
			// A missing response leaves this null, so the header check below must test for null
			// first.
			HttpWebResponse response = (HttpWebResponse)wex.Response;
			if (response == null || response.Headers.Count == 0)
				OnError(IsyError.ConnectionFailed, request, null, null);
			else if (response.StatusCode == HttpStatusCode.Unauthorized)
				OnError(IsyError.BadCredentials, request, null, null);
			else
			{
				string text = ((int)response.StatusCode) + " " + response.StatusCode;
				var responseStream = response.GetResponseStream();
				if (responseStream != null)
				{
					string content = await new StreamReader(responseStream).ReadToEndAsync();
					if (!string.IsNullOrEmpty(content))
						text = text + "\n" + content;
				}
				OnError(IsyError.ErrorResponse, request, text, null);
			}
			if (response != null)
				response.Close();
		}
	}
}
