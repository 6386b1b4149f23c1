// Runs in the game page before its own scripts and sends the desktop window's messages.
(function(){
  var host=window.chrome&&window.chrome.webview;
  if(!host)return;
  // The browser's own accelerator keys are off, so the page asks the window for fullscreen.
  addEventListener('keydown',function(event){
    if(event.key==='F11'){event.preventDefault();host.postMessage('fullscreen');}
    else if(event.key==='Escape')host.postMessage('windowed');
  },true);
  // A download of a blob: or data: link is the game's progress export: its text goes to the
  // window, which asks where to save it. Returns whether the link was taken over.
  function save(link){
    if(!link.hasAttribute('download')||!/^(blob|data):/.test(link.href))return false;
    fetch(link.href).then(function(response){return response.text();}).then(function(text){host.postMessage('save:'+text);});
    return true;
  }
  // A link that is never added to the document is clicked through click() alone.
  var click=HTMLAnchorElement.prototype.click;
  HTMLAnchorElement.prototype.click=function(){if(!save(this))click.call(this);};
  addEventListener('click',function(event){
    var link=event.target.closest&&event.target.closest('a');
    if(link&&save(link))event.preventDefault();
  },true);
})();
