/*
 * Turns newly unlocked mob looks into the game's unlock messages, queued and shown one per Tick.
 * Trophy looks get no message, and each other non-recolor look gets its own. All recolors in one
 * call share a single message.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace JallaFen
{
    internal static class UnlockNotices
    {
        private sealed class Notice
        {
            internal Player Player;
            internal string Prefab,Topic,Text;
        }

        private static readonly Queue<Notice> pending=new Queue<Notice>();

        internal static void Queue(Player player,List<MobLook> looks)
        {
            var recolors=new List<MobLook>();
            var sources=new List<string>();
            foreach(var look in looks)
            {
                if(look.Trophy)continue;
                if(!look.Recolor){Add(player,look.Prefab,"New look",look.Name);continue;}
                recolors.Add(look);
                if(!sources.Contains(look.Source))sources.Add(look.Source);
            }
            // A single recolor is named through AppearanceCollection. Several recolors with
            // sources "Troll" and "Draugr" become "Troll and Draugr gear", with the icon taken
            // from the first recolor.
            if(recolors.Count==1)Add(player,recolors[0].Prefab,"New look",AppearanceCollection.Name(new CollectedAppearance(recolors[0].Prefab,0,1)));
            else if(recolors.Count>1)Add(player,recolors[0].Prefab,"New looks",string.Join(" and ",sources)+" gear");
        }

        private static void Add(Player player,string prefab,string topic,string text)
        {pending.Enqueue(new Notice{Player=player,Prefab=prefab,Topic=topic,Text=text});}

        internal static void Tick()
        {
            if(pending.Count==0)return;
            var notice=pending.Dequeue();
            // A notice is dropped, not queued again, when its player is gone or no longer local,
            // or when there is no MessageHud.
            if(!notice.Player||notice.Player!=Player.m_localPlayer||!MessageHud.instance)return;
            var icon=AppearanceCollection.Icon(new CollectedAppearance(notice.Prefab,0,1));
            MessageHud.instance.QueueUnlockMsg(icon,notice.Topic,notice.Text);
        }
    }
}
