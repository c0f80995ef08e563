document.body.setAttribute("data-ready", "yes");
