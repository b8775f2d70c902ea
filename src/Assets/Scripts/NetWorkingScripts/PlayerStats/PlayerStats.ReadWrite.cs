/*
 * Carries commands from this player's owning client to the server and hands them to
 * DatKyNiemServer. Each command has three parts. A writer runs on the client: it refuses to send
 * unless the client is initialized and owns this object, writes the arguments into a pooled
 * writer, and sends them with a fixed numeric index over the reliable channel. A reader runs on
 * the server: it reads the arguments back in the same order and drops the call unless the server
 * is initialized and the sender owns the object. A logic method forwards the call and logs any
 * exception. The second part of the class runs late network setup for the listed synchronized
 * fields once per instance.
 */
using FishNet;
using FishNet.CodeGenerating;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Object.Synchronizing.Internal;
using FishNet.Serializing;
using FishNet.Transporting;
using GameKit.Dependencies.Utilities;
using System;
using UnityEngine;

public partial class PlayerStats : NetworkBehaviour
{
	#region ReadWrite.
	/// <summary>
	/// Client-side sender for the command with index 0, carrying one Int32.
	/// </summary>
	private void RpcWriter___Server_CmdDkVao___3316948804(int manhDich)
	{
		// Both guards only log a warning and return, so a call made before initialization or by a
		// non-owner sends nothing and the caller gets no error.
		if (base.IsClientInitialized == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		// Ownership is checked on the sending side here and again by the reader on the server, so
		// a non-owner's call is stopped at both ends.
		if (base.IsOwner == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
			return;
		}
		Channel channel = Channel.Reliable;
		// The writer is taken from a shared pool and handed back by Store once it has been sent.
		// The guards return before this point, so an early exit never leaves a pooled writer out;
		// the writer must not be used after Store.
		PooledWriter writer = WriterPool.Retrieve();
		writer.WriteInt32(manhDich);
		// Index 0U ties this payload to its reader. The arguments must be written in exactly the
		// order that reader consumes them, here a single Int32.
		base.SendServerRpc(0U, writer, channel, DataOrderType.Default);
		writer.Store();
	}

	/// <summary>
	/// Runs on the server once the reader has accepted the call. An exception from
	/// DatKyNiemServer.Vao is caught and logged with the "[Đất Kỷ Niệm] Vao" prefix, so it stops
	/// here instead of propagating out of the reader, and the client is not told.
	/// </summary>
	public void RpcLogic___CmdDkVao___3316948804(int manhDich)
	{
		try
		{
			DatKyNiemServer.Vao(this, manhDich);
		}
		catch (Exception ex)
		{
			Debug.LogError((object)string.Format("[Đất Kỷ Niệm] Vao: {0}", (object)ex));
		}
	}

	/// <summary>
	/// Server-side receiver for index 0.
	/// </summary>
	private void RpcReader___Server_CmdDkVao___3316948804(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
	{
		// The Int32 is read before the checks, so the payload is consumed even when the call is
		// dropped below.
		int manhDich = PooledReader0.ReadInt32();
		// Calls that arrive before the server side is initialized are dropped without a log.
		if (base.IsServerInitialized == false)
		{
			return;
		}
		// OwnerMatches rejects calls from any connection other than this object's owner. Unlike
		// the client-side warning, these calls are ignored silently.
		if (base.OwnerMatches(conn) == false)
		{
			return;
		}

		RpcLogic___CmdDkVao___3316948804(manhDich);
	}

	/// <summary>
	/// Index 1 takes no arguments: the pooled writer is sent empty, and its reader reads nothing.
	/// </summary>
	private void RpcWriter___Server_CmdDkVe___2166136261()
	{
		if (base.IsClientInitialized == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		if (base.IsOwner == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
			return;
		}
		Channel channel = Channel.Reliable;
		PooledWriter writer = WriterPool.Retrieve();
		// The index alone identifies the command, because the payload is empty.
		base.SendServerRpc(1U, writer, channel, DataOrderType.Default);
		writer.Store();
	}

	/// <summary>
	/// Forwards to DatKyNiemServer.Ve and logs any failure with the Ve prefix; the client gets no
	/// reply from this method.
	/// </summary>
	public void RpcLogic___CmdDkVe___2166136261()
	{
		try
		{
			DatKyNiemServer.Ve(this);
		}
		catch (Exception ex)
		{
			Debug.LogError((object)string.Format("[Đất Kỷ Niệm] Ve: {0}", (object)ex));
		}
	}

	/// <summary>
	/// With nothing to read, the checks come first, and a dropped call consumes no bytes.
	/// </summary>
	private void RpcReader___Server_CmdDkVe___2166136261(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
	{
		if (base.IsServerInitialized == false)
		{
			return;
		}
		if (base.OwnerMatches(conn) == false)
		{
			return;
		}

		RpcLogic___CmdDkVe___2166136261();
	}

	/// <summary>
	/// Index 2 carries one int array.
	/// </summary>
	private void RpcWriter___Server_CmdDkXinManh___3431215272(int[] ids)
	{
		if (base.IsClientInitialized == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		if (base.IsOwner == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
			return;
		}
		Channel channel = Channel.Reliable;
		PooledWriter writer = WriterPool.Retrieve();
		// The array is written through hsl, and the matching reader reads it back with hwx. The
		// two must stay paired for the array to arrive as it was sent.
		FishNet.Serializing.Generated.GeneratedWriters___Internal.hsl(writer, ids);
		base.SendServerRpc(2U, writer, channel, DataOrderType.Default);
		writer.Store();
	}

	/// <summary>
	/// Receives the array exactly as decoded. Any length check or id check is left to
	/// DatKyNiemServer.XinManh.
	/// </summary>
	public void RpcLogic___CmdDkXinManh___3431215272(int[] ids)
	{
		try
		{
			DatKyNiemServer.XinManh(this, ids);
		}
		catch (Exception ex)
		{
			Debug.LogError((object)string.Format("[Đất Kỷ Niệm] XinManh: {0}", (object)ex));
		}
	}

	private void RpcReader___Server_CmdDkXinManh___3431215272(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
	{
		// The array is decoded before the initialization and ownership checks, so it is read even
		// for calls that are then dropped.
		int[] ids = FishNet.Serializing.Generated.GeneratedReaders___Internal.hwx(PooledReader0);
		if (base.IsServerInitialized == false)
		{
			return;
		}
		if (base.OwnerMatches(conn) == false)
		{
			return;
		}

		RpcLogic___CmdDkXinManh___3431215272(ids);
	}

	/// <summary>
	/// Same wire layout as index 2, one int array. Only the index, 3 instead of 2, tells this
	/// BoManh command apart from the XinManh one, so the two indices must not be swapped.
	/// </summary>
	private void RpcWriter___Server_CmdDkBoManh___3431215272(int[] ids)
	{
		if (base.IsClientInitialized == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		if (base.IsOwner == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
			return;
		}
		Channel channel = Channel.Reliable;
		PooledWriter writer = WriterPool.Retrieve();
		FishNet.Serializing.Generated.GeneratedWriters___Internal.hsl(writer, ids);
		base.SendServerRpc(3U, writer, channel, DataOrderType.Default);
		writer.Store();
	}

	/// <summary>
	/// Forwards the decoded array to DatKyNiemServer.BoManh and logs any exception with the BoManh
	/// prefix.
	/// </summary>
	public void RpcLogic___CmdDkBoManh___3431215272(int[] ids)
	{
		try
		{
			DatKyNiemServer.BoManh(this, ids);
		}
		catch (Exception ex)
		{
			Debug.LogError((object)string.Format("[Đất Kỷ Niệm] BoManh: {0}", (object)ex));
		}
	}

	private void RpcReader___Server_CmdDkBoManh___3431215272(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
	{
		int[] ids = FishNet.Serializing.Generated.GeneratedReaders___Internal.hwx(PooledReader0);
		if (base.IsServerInitialized == false)
		{
			return;
		}
		if (base.OwnerMatches(conn) == false)
		{
			return;
		}

		RpcLogic___CmdDkBoManh___3431215272(ids);
	}

	/// <summary>
	/// Index 4 takes no arguments, like index 1; again only the index distinguishes the two
	/// commands.
	/// </summary>
	private void RpcWriter___Server_CmdDkTongQuan___2166136261()
	{
		if (base.IsClientInitialized == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		if (base.IsOwner == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
			return;
		}
		Channel channel = Channel.Reliable;
		PooledWriter writer = WriterPool.Retrieve();
		base.SendServerRpc(4U, writer, channel, DataOrderType.Default);
		writer.Store();
	}

	/// <summary>
	/// Forwards to DatKyNiemServer.TongQuan. Any exception is logged with the TongQuan prefix and
	/// not rethrown.
	/// </summary>
	public void RpcLogic___CmdDkTongQuan___2166136261()
	{
		try
		{
			DatKyNiemServer.TongQuan(this);
		}
		catch (Exception ex)
		{
			Debug.LogError((object)string.Format("[Đất Kỷ Niệm] TongQuan: {0}", (object)ex));
		}
	}

	private void RpcReader___Server_CmdDkTongQuan___2166136261(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
	{
		if (base.IsServerInitialized == false)
		{
			return;
		}
		if (base.OwnerMatches(conn) == false)
		{
			return;
		}

		RpcLogic___CmdDkTongQuan___2166136261();
	}

	/// <summary>
	/// Index 5 sends an Int32 followed by a Boolean.
	/// </summary>
	private void RpcWriter___Server_CmdDkMuaManh___3658436649(int id, bool kimCuong)
	{
		if (base.IsClientInitialized == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		if (base.IsOwner == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
			return;
		}
		Channel channel = Channel.Reliable;
		PooledWriter writer = WriterPool.Retrieve();
		// The write order must match the reader. A call with id 12 and kimCuong true arrives on
		// the server as id 12 and kimCuong true only because the reader takes the Int32 before the
		// Boolean.
		writer.WriteInt32(id);
		writer.WriteBoolean(kimCuong);
		base.SendServerRpc(5U, writer, channel, DataOrderType.Default);
		writer.Store();
	}

	public void RpcLogic___CmdDkMuaManh___3658436649(int id, bool kimCuong)
	{
		try
		{
			DatKyNiemServer.MuaManh(this, id, kimCuong);
		}
		catch (Exception ex)
		{
			Debug.LogError((object)string.Format("[Đất Kỷ Niệm] MuaManh: {0}", (object)ex));
		}
	}

	/// <summary>
	/// Reads id, then kimCuong, mirroring the writer, before checking initialization and ownership.
	/// </summary>
	private void RpcReader___Server_CmdDkMuaManh___3658436649(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
	{
		int id = PooledReader0.ReadInt32();
		bool kimCuong = PooledReader0.ReadBoolean();
		if (base.IsServerInitialized == false)
		{
			return;
		}
		if (base.OwnerMatches(conn) == false)
		{
			return;
		}

		RpcLogic___CmdDkMuaManh___3658436649(id, kimCuong);
	}

	/// <summary>
	/// Index 6 has the same signature and wire layout as index 5, an Int32 then a Boolean. A change
	/// to one layout does not carry over to the other.
	/// </summary>
	private void RpcWriter___Server_CmdDkMoMieng___3658436649(int mieng, bool kimCuong)
	{
		if (base.IsClientInitialized == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		if (base.IsOwner == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
			return;
		}
		Channel channel = Channel.Reliable;
		PooledWriter writer = WriterPool.Retrieve();
		writer.WriteInt32(mieng);
		writer.WriteBoolean(kimCuong);
		base.SendServerRpc(6U, writer, channel, DataOrderType.Default);
		writer.Store();
	}

	/// <summary>
	/// Forwards mieng and kimCuong to DatKyNiemServer.MoMieng. Any exception is caught and logged
	/// with the MoMieng prefix.
	/// </summary>
	public void RpcLogic___CmdDkMoMieng___3658436649(int mieng, bool kimCuong)
	{
		try
		{
			DatKyNiemServer.MoMieng(this, mieng, kimCuong);
		}
		catch (Exception ex)
		{
			Debug.LogError((object)string.Format("[Đất Kỷ Niệm] MoMieng: {0}", (object)ex));
		}
	}

	private void RpcReader___Server_CmdDkMoMieng___3658436649(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
	{
		int mieng = PooledReader0.ReadInt32();
		bool kimCuong = PooledReader0.ReadBoolean();
		if (base.IsServerInitialized == false)
		{
			return;
		}
		if (base.OwnerMatches(conn) == false)
		{
			return;
		}

		RpcLogic___CmdDkMoMieng___3658436649(mieng, kimCuong);
	}

	/// <summary>
	/// Index 7 has the widest payload here, with four fields of mixed kinds.
	/// </summary>
	private void RpcWriter___Server_CmdDkXay___3491777977(int idManh, int lop, int[] cacO, int gachId)
	{
		if (base.IsClientInitialized == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		if (base.IsOwner == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
			return;
		}
		Channel channel = Channel.Reliable;
		PooledWriter writer = WriterPool.Retrieve();
		// Order on the wire: idManh, lop, the cacO array, then gachId. Moving any write without
		// moving the matching read would shift the fields, so gachId, for example, would be read
		// from bytes that belong to the array.
		writer.WriteInt32(idManh);
		writer.WriteInt32(lop);
		FishNet.Serializing.Generated.GeneratedWriters___Internal.hsl(writer, cacO);
		writer.WriteInt32(gachId);
		base.SendServerRpc(7U, writer, channel, DataOrderType.Default);
		writer.Store();
	}

	/// <summary>
	/// Passes all four values unchanged to DatKyNiemServer.Xay. An exception from Xay is logged
	/// with the Xay prefix and is not rethrown.
	/// </summary>
	public void RpcLogic___CmdDkXay___3491777977(int idManh, int lop, int[] cacO, int gachId)
	{
		try
		{
			DatKyNiemServer.Xay(this, idManh, lop, cacO, gachId);
		}
		catch (Exception ex)
		{
			Debug.LogError((object)string.Format("[Đất Kỷ Niệm] Xay: {0}", (object)ex));
		}
	}

	/// <summary>
	/// Reads the four fields in the same order the writer wrote them: two Int32 values, the array
	/// through hwx, then the last Int32.
	/// </summary>
	private void RpcReader___Server_CmdDkXay___3491777977(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
	{
		int idManh = PooledReader0.ReadInt32();
		int lop = PooledReader0.ReadInt32();
		int[] cacO = FishNet.Serializing.Generated.GeneratedReaders___Internal.hwx(PooledReader0);
		int gachId = PooledReader0.ReadInt32();
		if (base.IsServerInitialized == false)
		{
			return;
		}
		if (base.OwnerMatches(conn) == false)
		{
			return;
		}

		RpcLogic___CmdDkXay___3491777977(idManh, lop, cacO, gachId);
	}

	/// <summary>
	/// Index 8 sends three Int32 values: idManh, doId and o.
	/// </summary>
	private void RpcWriter___Server_CmdDkDatDo___1805552400(int idManh, int doId, int o)
	{
		if (base.IsClientInitialized == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		if (base.IsOwner == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
			return;
		}
		Channel channel = Channel.Reliable;
		PooledWriter writer = WriterPool.Retrieve();
		writer.WriteInt32(idManh);
		writer.WriteInt32(doId);
		writer.WriteInt32(o);
		base.SendServerRpc(8U, writer, channel, DataOrderType.Default);
		writer.Store();
	}

	/// <summary>
	/// Forwards the three values to DatKyNiemServer.DatDo. Failures are logged with the DatDo
	/// prefix and swallowed.
	/// </summary>
	public void RpcLogic___CmdDkDatDo___1805552400(int idManh, int doId, int o)
	{
		try
		{
			DatKyNiemServer.DatDo(this, idManh, doId, o);
		}
		catch (Exception ex)
		{
			Debug.LogError((object)string.Format("[Đất Kỷ Niệm] DatDo: {0}", (object)ex));
		}
	}

	/// <summary>
	/// Reads idManh, doId and o in writer order. The values are neither range-checked nor validated
	/// before they reach DatDo.
	/// </summary>
	private void RpcReader___Server_CmdDkDatDo___1805552400(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
	{
		int idManh = PooledReader0.ReadInt32();
		int doId = PooledReader0.ReadInt32();
		int o = PooledReader0.ReadInt32();
		if (base.IsServerInitialized == false)
		{
			return;
		}
		if (base.OwnerMatches(conn) == false)
		{
			return;
		}

		RpcLogic___CmdDkDatDo___1805552400(idManh, doId, o);
	}

	/// <summary>
	/// Index 9 sends idManh then o as two Int32 values. This is the same layout as index 12, so
	/// only the index separates GoDo from Tuoi.
	/// </summary>
	private void RpcWriter___Server_CmdDkGoDo___1692629761(int idManh, int o)
	{
		if (base.IsClientInitialized == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		if (base.IsOwner == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
			return;
		}
		Channel channel = Channel.Reliable;
		PooledWriter writer = WriterPool.Retrieve();
		writer.WriteInt32(idManh);
		writer.WriteInt32(o);
		base.SendServerRpc(9U, writer, channel, DataOrderType.Default);
		writer.Store();
	}

	/// <summary>
	/// Forwards to DatKyNiemServer.GoDo and logs any exception with the GoDo prefix.
	/// </summary>
	public void RpcLogic___CmdDkGoDo___1692629761(int idManh, int o)
	{
		try
		{
			DatKyNiemServer.GoDo(this, idManh, o);
		}
		catch (Exception ex)
		{
			Debug.LogError((object)string.Format("[Đất Kỷ Niệm] GoDo: {0}", (object)ex));
		}
	}

	private void RpcReader___Server_CmdDkGoDo___1692629761(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
	{
		int idManh = PooledReader0.ReadInt32();
		int o = PooledReader0.ReadInt32();
		if (base.IsServerInitialized == false)
		{
			return;
		}
		if (base.OwnerMatches(conn) == false)
		{
			return;
		}

		RpcLogic___CmdDkGoDo___1692629761(idManh, o);
	}

	/// <summary>
	/// Index 10 sends one Int32. The layout matches index 0, but the server runs Cuoc instead of
	/// Vao.
	/// </summary>
	private void RpcWriter___Server_CmdDkCuoc___3316948804(int o)
	{
		if (base.IsClientInitialized == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		if (base.IsOwner == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
			return;
		}
		Channel channel = Channel.Reliable;
		PooledWriter writer = WriterPool.Retrieve();
		writer.WriteInt32(o);
		base.SendServerRpc(10U, writer, channel, DataOrderType.Default);
		writer.Store();
	}

	/// <summary>
	/// Forwards o to DatKyNiemServer.Cuoc. Exceptions are logged with the Cuoc prefix and not
	/// rethrown.
	/// </summary>
	public void RpcLogic___CmdDkCuoc___3316948804(int o)
	{
		try
		{
			DatKyNiemServer.Cuoc(this, o);
		}
		catch (Exception ex)
		{
			Debug.LogError((object)string.Format("[Đất Kỷ Niệm] Cuoc: {0}", (object)ex));
		}
	}

	private void RpcReader___Server_CmdDkCuoc___3316948804(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
	{
		int o = PooledReader0.ReadInt32();
		if (base.IsServerInitialized == false)
		{
			return;
		}
		if (base.OwnerMatches(conn) == false)
		{
			return;
		}

		RpcLogic___CmdDkCuoc___3316948804(o);
	}

	/// <summary>
	/// Index 11 sends an Int32 followed by a string.
	/// </summary>
	private void RpcWriter___Server_CmdDkGieo___2801973956(int o, string hat)
	{
		if (base.IsClientInitialized == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		if (base.IsOwner == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
			return;
		}
		Channel channel = Channel.Reliable;
		PooledWriter writer = WriterPool.Retrieve();
		writer.WriteInt32(o);
		// The string is written after the Int32, and the reader must take them in that order.
		writer.WriteString(hat);
		base.SendServerRpc(11U, writer, channel, DataOrderType.Default);
		writer.Store();
	}

	public void RpcLogic___CmdDkGieo___2801973956(int o, string hat)
	{
		try
		{
			DatKyNiemServer.Gieo(this, o, hat);
		}
		catch (Exception ex)
		{
			Debug.LogError((object)string.Format("[Đất Kỷ Niệm] Gieo: {0}", (object)ex));
		}
	}

	/// <summary>
	/// Reads o, then reads the string written by WriteString, before the initialization and
	/// ownership checks.
	/// </summary>
	private void RpcReader___Server_CmdDkGieo___2801973956(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
	{
		int o = PooledReader0.ReadInt32();
		// ReadStringAllocated reads the string value that the writer wrote with WriteString.
		string hat = PooledReader0.ReadStringAllocated();
		if (base.IsServerInitialized == false)
		{
			return;
		}
		if (base.OwnerMatches(conn) == false)
		{
			return;
		}

		RpcLogic___CmdDkGieo___2801973956(o, hat);
	}

	/// <summary>
	/// Index 12 sends idManh then o, matching the layout of index 9.
	/// </summary>
	private void RpcWriter___Server_CmdDkTuoi___1692629761(int idManh, int o)
	{
		if (base.IsClientInitialized == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		if (base.IsOwner == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
			return;
		}
		Channel channel = Channel.Reliable;
		PooledWriter writer = WriterPool.Retrieve();
		writer.WriteInt32(idManh);
		writer.WriteInt32(o);
		base.SendServerRpc(12U, writer, channel, DataOrderType.Default);
		writer.Store();
	}

	/// <summary>
	/// Forwards idManh and o to DatKyNiemServer.Tuoi and logs any failure with the Tuoi prefix.
	/// </summary>
	public void RpcLogic___CmdDkTuoi___1692629761(int idManh, int o)
	{
		try
		{
			DatKyNiemServer.Tuoi(this, idManh, o);
		}
		catch (Exception ex)
		{
			Debug.LogError((object)string.Format("[Đất Kỷ Niệm] Tuoi: {0}", (object)ex));
		}
	}

	private void RpcReader___Server_CmdDkTuoi___1692629761(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
	{
		int idManh = PooledReader0.ReadInt32();
		int o = PooledReader0.ReadInt32();
		if (base.IsServerInitialized == false)
		{
			return;
		}
		if (base.OwnerMatches(conn) == false)
		{
			return;
		}

		RpcLogic___CmdDkTuoi___1692629761(idManh, o);
	}

	/// <summary>
	/// Index 13 sends a single string, hat, and is the highest of the indices 0 through 13 used in
	/// this class.
	/// </summary>
	private void RpcWriter___Server_CmdDkGieoNhanh___3615296227(string hat)
	{
		if (base.IsClientInitialized == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		if (base.IsOwner == false)
		{
			base.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
			return;
		}
		Channel channel = Channel.Reliable;
		PooledWriter writer = WriterPool.Retrieve();
		writer.WriteString(hat);
		base.SendServerRpc(13U, writer, channel, DataOrderType.Default);
		writer.Store();
	}

	/// <summary>
	/// Forwards hat to DatKyNiemServer.GieoNhanh. Like the other logic methods, it logs exceptions
	/// with its own prefix instead of rethrowing them.
	/// </summary>
	public void RpcLogic___CmdDkGieoNhanh___3615296227(string hat)
	{
		try
		{
			DatKyNiemServer.GieoNhanh(this, hat);
		}
		catch (Exception ex)
		{
			Debug.LogError((object)string.Format("[Đất Kỷ Niệm] GieoNhanh: {0}", (object)ex));
		}
	}
	#endregion
}

public partial class PlayerStats
{
	#region ReadWrite.
	/// <summary>
	/// Late stage of network setup for this object.
	/// </summary>
	public override void NetworkInitialize___Late()
	{
		// The biw flag makes this method run at most once per instance. Because the flag is set
		// before the base call, a repeated or re-entrant call returns here.
		if (biw)
		{
			return;
		}

		biw = true;
		// The base class finishes its own late setup first. After that, each synchronized field
		// listed below gets InitializeLate, in the order written.
		base.NetworkInitialize___Late();
		((SyncBase)bongBayMauDay).InitializeLate();
		((SyncBase)thuCuoiMau).InitializeLate();
		((SyncBase)dangCamBong).InitializeLate();
		((SyncBase)bongBayId).InitializeLate();
		((SyncBase)thuCuoiTocDo).InitializeLate();
		((SyncBase)dangCuoi).InitializeLate();
		((SyncBase)thuCuoiId).InitializeLate();
		((SyncBase)suuTamCap).InitializeLate();
		((SyncBase)tenHieuUngId).InitializeLate();
		((SyncBase)khungChatId).InitializeLate();
		((SyncBase)dauChanId).InitializeLate();
		((SyncBase)rubyTc).InitializeLate();
		((SyncBase)ttHet).InitializeLate();
		((SyncBase)ttTho).InitializeLate();
		((SyncBase)tcCamCo).InitializeLate();
		((SyncBase)vaoMapId).InitializeLate();
		((SyncBase)hwBiNgo).InitializeLate();
		((SyncBase)gsCamTuyet).InitializeLate();
		((SyncBase)minigameDataRaw).InitializeLate();
		((SyncBase)isImprisoned).InitializeLate();
		((SyncBase)crimePoints).InitializeLate();
		((SyncBase)equipSetTier).InitializeLate();
		((SyncBase)equippedSpecialId).InitializeLate();
		((SyncBase)equippedOutfitId).InitializeLate();
		((SyncBase)equippedAuraId).InitializeLate();
		((SyncBase)equippedWingId).InitializeLate();
		((SyncBase)equippedTitleId).InitializeLate();
		((SyncBase)playerName).InitializeLate();
		((SyncBase)coins).InitializeLate();
		((SyncBase)diamonds).InitializeLate();
		((SyncBase)currentXP).InitializeLate();
		((SyncBase)currentLevel).InitializeLate();
		((SyncBase)currentHealth).InitializeLate();
		((SyncBase)syncMaxHealth).InitializeLate();
		((SyncBase)nvDaNhanKhan).InitializeLate();
		((SyncBase)kdKieuTheo).InitializeLate();
		((SyncBase)kdTheoSau).InitializeLate();
		((SyncBase)kdViTriNguoiAy).InitializeLate();
		((SyncBase)kdMapNguoiAy).InitializeLate();
		((SyncBase)kdNguoiAyOnline).InitializeLate();
		((SyncBase)kdLaNu).InitializeLate();
		((SyncBase)kdDeoDanhHieu).InitializeLate();
		((SyncBase)kdDaLe).InitializeLate();
		((SyncBase)kdNgay).InitializeLate();
		((SyncBase)kdLoai).InitializeLate();
		((SyncBase)kdNguoiAy).InitializeLate();
		((SyncBase)syncAoCauVong).InitializeLate();
		((SyncBase)syncVien).InitializeLate();
	}

	/// <summary>
	/// Setup path used when the object is disabled: it runs the early stage and then the late stage
	/// directly. Because the late stage is guarded by biw, a later call to NetworkInitialize___Late
	/// does not repeat it.
	/// </summary>
	public override void NetworkInitializeIfDisabled()
	{
		NetworkInitialize___Early();
		NetworkInitialize___Late();
	}

	#endregion
}
