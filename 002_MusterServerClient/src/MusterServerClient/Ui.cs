/*
 * Returns the whole single-page UI as one HTML string for a WebView2 host. The page never changes
 * state by itself: user actions are posted to the host through chrome.webview.postMessage as
 * objects with a cmd field (nav, search, surface, open, draft, copy, import_dialog) plus their
 * inputs. The host redraws by calling window.musterRender with a state object. driveGetView and
 * driveClick let the host read the current pane and click any element by id.
 */
using MusterServer.Core;

namespace MusterServerClient;

/// <summary>
/// musterRender rebuilds all six panes from the state on every call, and it switches panes only
/// when the state carries a view, so nav buttons wait for the host's reply. An error replaces just
/// the current pane and stops the render. The literal is verbatim, so \' reaches the script as an
/// escaped quote, and the version is joined in between two verbatim literals. esc also escapes
/// single quotes because attribute values are single-quoted. The surface button toggles between
/// analytic and owner. Receipts are listed in reverse order through slice(), which leaves the state
/// array unchanged.
/// </summary>
internal static class Ui
{
    // The Muster workstation UI, brand-styled, driven from C#.
    public static string Html() => @"<!DOCTYPE html>
<html><head><meta charset='utf-8'><style>
:root{--bg:#0d1b2a;--bg2:#080c14;--cyan:#0ff6f7;--text:#fefefe;--muted:#a0aec0;--warn:#ffb454;--danger:#ff8a7a;--panel:#12283d;--field:#0a1622;}
*{box-sizing:border-box;font-family:'Oxanium','Segoe UI',Arial,sans-serif;}
body{margin:0;background:var(--bg);color:var(--text);}
.accent{height:3px;background:linear-gradient(to right,var(--cyan),#00d4ff,#7b2cbf);}
#view-app{display:flex;}
aside{width:210px;min-width:210px;background:var(--bg2);padding:14px 10px;min-height:calc(100vh - 3px);}
aside button{display:block;width:100%;text-align:left;background:transparent;color:var(--text);border:none;border-radius:8px;padding:10px 12px;font-size:14px;cursor:pointer;margin-bottom:4px;}
aside button.sel{background:var(--panel);}
main{flex:1;padding:18px 22px;overflow-y:auto;max-height:calc(100vh - 3px);}
.title{font-size:22px;font-weight:700;margin:4px 0 12px;}
.h2{font-size:15px;font-weight:700;margin:18px 0 8px;color:var(--cyan);}
.small{font-size:12px;color:var(--muted);}
.card{background:var(--bg2);border-radius:12px;padding:14px;margin:10px 0;}
button{background:var(--panel);color:var(--text);border:none;border-radius:8px;padding:9px 14px;font-size:14px;cursor:pointer;margin:4px 4px 4px 0;}
button.primary{background:var(--cyan);color:#0d1b2a;font-weight:700;}
input,select{width:100%;background:var(--field);color:var(--text);border:1px solid var(--panel);border-radius:8px;padding:9px 11px;font-size:14px;outline:none;}
.banner{border-radius:8px;padding:12px;margin:10px 0;}
.banner.red{background:rgba(255,60,60,.15);border:2px solid #ff4040;}
.banner.green{background:rgba(60,255,160,.10);border:2px solid #2ecc71;}
.row{cursor:pointer;padding:8px;border-radius:8px;} .row:hover{background:#1a3a56;}
pre{white-space:pre-wrap;font-family:Consolas,monospace;font-size:13px;}
.wordmark{font-size:13px;font-weight:700;letter-spacing:1px;}
</style></head><body>
<div class='accent'></div>
<section id='view-app'>
<aside>
<div style='display:flex;align-items:center;gap:8px;padding:2px 6px 12px'><img src='icon-1024.png' style='width:32px;height:32px' alt=''><div class='wordmark'>PELRANOR<br>MUSTER</div></div>
<button id='nav-records'>Records</button>
<button id='nav-record'>Record</button>
<button id='nav-drafts'>Drafts</button>
<button id='nav-ledger'>Ledger</button>
<button id='nav-ingest'>Ingest</button>
<button id='nav-about'>About</button>
<div class='small' style='padding:10px 6px'>This app reads and drafts from your records - it does not transmit anything.</div>
</aside>
<main>
<div id='sub-records' class='sub'></div>
<div id='sub-record' class='sub'></div>
<div id='sub-drafts' class='sub'></div>
<div id='sub-ledger' class='sub'></div>
<div id='sub-ingest' class='sub'></div>
<div id='sub-about' class='sub'></div>
</main>
</section>
<script>
function post(cmd, extra){ window.chrome.webview.postMessage(Object.assign({cmd:cmd}, extra||{})); }
function esc(s){ var d=document.createElement('div'); d.textContent=(s===null||s===undefined)?'':String(s); return d.innerHTML.replace(/'/g,'&#39;'); }
var subs=['records','record','drafts','ledger','ingest','about']; var currentSub='records';
function show(sub){ currentSub=sub; subs.forEach(function(s){ document.getElementById('sub-'+s).style.display=(s===sub)?'block':'none'; var b=document.getElementById('nav-'+s); if(b) b.classList.toggle('sel', s===sub); }); }
subs.forEach(function(s){ document.getElementById('nav-'+s).onclick=function(){ post('nav',{view:s}); }; });
window.driveGetView=function(){ return currentSub; };
window.driveClick=function(id){ var el=document.getElementById(id); if(el) el.click(); };
function fieldsHtml(f){ var h=''; Object.keys(f||{}).forEach(function(k){ var v=f[k]; h+='<div class=\'small\'>'+esc(k)+'</div><pre>'+esc(typeof v==='object'?JSON.stringify(v,null,1):v)+'</pre>'; }); return h; }
window.musterRender=function(s){
  if(s.view) show(s.view);
  if(s.error){ document.getElementById('sub-'+currentSub).innerHTML='<div class=\'banner red\'>'+esc(s.error)+'</div>'; return; }
  // Records
  var h='<div class=\'title\'>Records</div>';
  h+='<div class=\'small\'>Masking surface: '+esc(s.surface)+' (analytic is the default; government-ID class fields are always shown as null)</div>';
  h+='<div style=\'display:flex;gap:8px;margin:10px 0\'><input id=\'q\' style=\'flex:2\' value=\''+esc(s.query||'')+'\' placeholder=\'Search records\'><select id=\'kind\' style=\'flex:1\'><option value=\'\'>all kinds</option>';
  ['person','company','deal','ticket','conversation','activity'].forEach(function(k){ h+='<option '+(s.kind===k?'selected':'')+' value=\''+k+'\'>'+k+'</option>'; });
  h+='</select><button id=\'searchBtn\' class=\'primary\'>Search</button><button id=\'surfaceBtn\'>Surface: '+esc(s.surface)+'</button></div>';
  h+='<div class=\'small\'>'+s.records.count+' record(s)</div>';
  if(s.records.count===0){ h+='<div class=\'card\'><div class=\'h2\'>Nothing here yet</div><div class=\'small\'>Your store starts empty. Bring in your first records from the Ingest pane - import a mailbox export and Muster builds the register from it, with a receipt for every record.</div></div>'; }
  s.records.hits.forEach(function(r){ h+='<div class=\'card row\' data-open=\''+esc(r.record_id)+'\'><b>'+esc(r.record_id)+'</b> <span class=\'small\'>'+esc(r.kind)+'</span>'+fieldsHtml(r.fields)+'</div>'; });
  document.getElementById('sub-records').innerHTML=h;
  document.getElementById('searchBtn').onclick=function(){ post('search',{query:document.getElementById('q').value, kind:document.getElementById('kind').value}); };
  document.getElementById('surfaceBtn').onclick=function(){ post('surface',{surface: s.surface==='analytic'?'owner':'analytic'}); };
  document.querySelectorAll('[data-open]').forEach(function(el){ el.onclick=function(){ post('open',{record_id: el.getAttribute('data-open')}); }; });
  // Record
  var rh='<div class=\'title\'>Record</div>';
  if(s.selected){ rh+='<div class=\'small\'>'+esc(s.selected.record_id)+' - '+esc(s.selected.kind)+' - surface '+esc(s.surface)+'</div><div class=\'card\'>'+fieldsHtml(s.selected.fields)+'</div>'; }
  else rh+='<div class=\'small\'>Open a record from the Records pane.</div>';
  document.getElementById('sub-record').innerHTML=rh;
  // Drafts
  var dh='<div class=\'title\'>Drafts</div><div class=\'small\'>Records-only drafts from the server reply_draft tool. Drafts are displayed and can be copied. There is no send control in this app.</div>';
  dh+='<div style=\'display:flex;gap:8px;margin:10px 0\'><select id=\'ticketSel\'>';
  (s.tickets||[]).forEach(function(t){ dh+='<option value=\''+esc(t)+'\'>'+esc(t)+'</option>'; });
  dh+='</select><button id=\'draftBtn\' class=\'primary\'>Draft reply for ticket</button></div>';
  (s.drafts||[]).forEach(function(d){ dh+='<div class=\'card\'><b>'+esc(d.draft_id)+'</b> <span class=\'small\'>ticket '+esc(d.ticket_id)+'</span><pre>'+esc(d.body)+'</pre><button data-copy=\''+esc(d.draft_id)+'\'>Copy draft</button></div>'; });
  document.getElementById('sub-drafts').innerHTML=dh;
  var db=document.getElementById('draftBtn'); if(db) db.onclick=function(){ var sel=document.getElementById('ticketSel'); if(sel) post('draft',{ticket_id: sel.value}); };
  document.querySelectorAll('[data-copy]').forEach(function(el){ el.onclick=function(){ post('copy',{draft_id: el.getAttribute('data-copy')}); }; });
  // Ledger
  var lh='<div class=\'title\'>Receipt Ledger</div>';
  if(s.receipts){
    if(s.receipts.chain_valid){ lh+='<div class=\'banner green\'>Chain verifies: YES - '+s.receipts.count+' receipt(s). Head: '+esc(s.chainHead||'')+'</div>'; }
    else { lh+='<div class=\'banner red\'>Chain verifies: NO - divergence at receipt seq '+esc(s.receipts.chain_divergence_seq)+': '+esc(s.receipts.chain_divergence_reason||'')+'</div>'; }
    if(s.receipts.integrity_warning){ lh+='<div class=\'banner red\'>'+esc(JSON.stringify(s.receipts.integrity_warning))+'</div>'; }
    (s.receipts.receipts||[]).slice().reverse().forEach(function(r){ lh+='<div class=\'card\'><b>seq '+esc(r.seq)+'</b> '+esc(r.type)+' <span class=\'small\'>'+esc(r.hash)+'</span></div>'; });
  }
  document.getElementById('sub-ledger').innerHTML=lh;
  // Ingest
  var ih='<div class=\'title\'>Ingest</div>';
  if(s.ingest){ ih+='<div class=\'card\'><div class=\'h2\'>Store status</div><pre>'+esc(JSON.stringify(s.ingest.counts,null,1))+'</pre><div class=\'small\'>Total records: '+s.ingest.total+' - Chain head: '+esc(s.chainHead||'')+'</div></div>'; }
  if(s.lastImport){ ih+='<div class=\'card\'><div class=\'h2\'>Last import report</div><pre>'+esc(s.lastImport)+'</pre></div>'; }
  ih+='<div class=\'card\'><div class=\'h2\'>Import a mailbox export</div><div class=\'small\'>Your store starts empty. To bring in email: export the mailbox folders you choose from your mail app (a folder of .eml files, or a .jsonl export), enter your mailbox label and your email address below, then import. Each message enters only through the governed import, is deduplicated by Message-ID, screened for government-ID / date-of-birth / home-address material (the whole conversation is quarantined if any is found), and receipted on the ledger.</div>';
  ih+='<div style=\'display:flex;gap:8px;margin:10px 0\'><input id=\'impLabel\' style=\'flex:1\' placeholder=\'Mailbox label (e.g. support@yourcompany.com)\'><input id=\'impOwner\' style=\'flex:1\' placeholder=\'Your email address\'></div>';
  ih+='<button id=\'importBtn\' class=\'primary\'>Import mailbox export...</button></div>';
  ih+='<div class=\'card\'><div class=\'h2\'>Your data stays on this PC</div><div class=\'value\' style=\'white-space:pre-wrap\'>Muster runs entirely on this computer. There is no sign-in button in this build, this app never asks for your mailbox password, and nothing is sent anywhere - importing reads the export folder you pick, on this machine only.</div></div>';
  document.getElementById('sub-ingest').innerHTML=ih;
  document.getElementById('importBtn').onclick=function(){ post('import_dialog',{label:document.getElementById('impLabel').value, owner:document.getElementById('impOwner').value}); };
  // About
  document.getElementById('sub-about').innerHTML='<div class=\'title\'>About</div><div class=\'card\'><div class=\'wordmark\' style=\'font-size:17px\'>CYVORO</div><div class=\'value\'>CyvoRo - Windows app</div><div class=\'value\'>Version " + VersionInfo.Version + @"</div><div class=\'value\'>UNSIGNED</div><div class=\'small\'>UNSIGNED build - no code-signing certificate has been applied to this build. Local only: the Muster server runs on this PC over stdio; nothing leaves this PC. Data: %LOCALAPPDATA%\\PelraNor\\Muster</div><div class=\'small\'>Provenance. Governance. Proof.</div><div class=\'small\'>PROPRIETARY - PELRANOR TECHNOLOGIES LLC - COMPANY INTELLECTUAL PROPERTY</div></div>';
};
</script></body></html>";
}
